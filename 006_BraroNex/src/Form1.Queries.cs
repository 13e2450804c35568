using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;
using Six.Utils.IQ;

namespace BraroNex
{
    public partial class Form1
    {
        // Runs the query in cmbQuery against the current phonebook entry, in the current tab or a new
        // one (m_newTab, inverted by shift).
        void executeQuery(bool shift)
        {
            var entry = m_curentPhoneBookEntry;
            var query = cmbQuery.Text.Trim();
            if (entry == null || query.Length == 0) return;
            var type = currentQueryType();
            m_queries[type].Add(query);
            if (type == QueryType.IQ && !chkAll.Checked && cmbFields.Text.Trim().Length != 0)
                m_fields[type].Add(cmbFields.Text.Trim());
            saveQuerySettings();
            fillHistories();
            m_lastQuery = query;
            if (m_logQueries)
                File.AppendAllText(Path.Combine(m_workDir, "queries.log"), string.Format("{0:s} {1} {2}\r\n", DateTime.Now, entry.AddressAsString(), query));

            var ti = (TabInfo)m_currentTab.Tag;
            if ((m_newTab ^ shift) && (ti.gridUpdater != null || ti.grid.Cols.Count > 0))
            {
                addTab();
                ti = (TabInfo)m_currentTab.Tag;
            }
            else
            {
                ti.gridUpdater?.Dispose();
                ti.gridUpdater = null;
                lock (ti.grid)
                {
                    ti.grid.Rows.Clear();
                    ti.grid.Cols.Clear();
                }
            }
            var tp = m_currentTab;
            tp.Text = query;
            tp.ImageIndex = type == QueryType.IQ ? 0 : type == QueryType.RENLEFEN ? 1 : 3;
            saveTabState(tp);
            lblRecords.Text = lblTime.Text = lblPingTime.Text = "";
            logger.lprintf("Query ({0}, {1}): {2}", entry.type, entry.AddressAsString(), query);

            RenlefenGridUpdater u = null;
            try
            {
                var dataLog = chkLog.Checked ? Path.Combine(logdir, string.Format("data-{0:yyyyMMdd-HHmmss}.log", DateTime.Now)) : null;
                switch (type)
                {
                    case QueryType.RENLEFEN:
                        u = new RenlefenGridUpdater(logger, showNulls, showZeros, tp, m_newConnForEvery, m_showSystemFields, proxySettings(), false, dataLog);
                        u.OnReady += updaterOnReady;
                        u.OnServerTimingInfo += updaterOnServerTimingInfo;
                        u.Connect(entry.renlefenServer, entry.renlefenPort, entry.renlefenUsername, entry.renlefenPassword, entry.renlefenCompression, entry.Version);
                        ti.gridUpdater = u;
                        int agg;
                        int.TryParse(txtAgg.Text, out agg);
                        u.Subscribe(ti.grid, query, agg);
                        break;
                    case QueryType.MDF:
                        var m = new MdfGridUpdater(logger, showNulls, showZeros, tp, m_newConnForEvery, m_showSystemFields, proxySettings(), false, dataLog);
                        u = m;
                        m.OnReady += updaterOnReady;
                        m.Connect(entry.mdfSelectServer, entry.mdfSelectUsername, entry.mdfSelectPassword);
                        ti.gridUpdater = m;
                        m.Subscribe(ti.grid, query, 0);
                        break;
                    case QueryType.IQ:
                        m_iq = new SIXIQ(entry.Username, entry.Password, entry.TicketUrl, entry.Url);
                        var p = proxySettings();
                        if (p != null)
                            m_iq.Proxy = new WebProxy(p.Address, p.Port) { Credentials = new NetworkCredential(p.Username, p.Password) };
                        int limit, cacheTime;
                        int.TryParse(txtLimit.Text, out limit);
                        int.TryParse(txtCacheTime.Text, out cacheTime);
                        var started = DateTime.Now;
                        tp.Cursor = Cursors.WaitCursor;
                        try { showDataSet(ti.grid, m_iq.Query(query, chkAll.Checked ? "*" : cmbFields.Text.Trim(), limit, txtSortField.Text.Trim(), cmbSortOrder.Text, cacheTime)); }
                        finally { tp.Cursor = Cursors.Arrow; }
                        lblRecords.Text = string.Format("Records: {0}", ti.grid.Rows.Count);
                        lblTime.Text = string.Format("Time: {0} ms{1}", (int)(DateTime.Now - started).TotalMilliseconds, m_iq.Cached ? " (cached)" : "");
                        break;
                }
            }
            catch (Exception e)
            {
                if (u != null && ti.gridUpdater == null)
                    try { u.Dispose(); } catch { }
                logger.lprintf(SysLogLevel.Error, "Query failed: {0}: {1}", query, e.Message);
                MessageBox.Show(this, e.Message, "BraroNex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        Six.Renlefen.Client.ProxySettings proxySettings()
        {
            if (string.IsNullOrEmpty(m_proxyAddress)) return null;
            int port;
            int.TryParse(m_proxyPort, out port);
            return new Six.Renlefen.Client.ProxySettings { Address = m_proxyAddress, Port = port, Username = m_proxyName, Password = m_proxyPassword, Type = m_proxyType };
        }

        // The updaters raise these on their own threads. The clients pass the server's UTC time
        // (ms) as the first timing value and the TCP delay as the second; the delay is shown.
        void updaterOnReady(RenlefenGridUpdater sender)
        {
            BeginInvoke((Action)(() =>
            {
                var ti = (TabInfo)m_currentTab.Tag;
                if (ti.gridUpdater != sender) return;
                lblRecords.Text = string.Format("Records: {0}", ti.grid.Rows.Count);
                lblTime.Text = string.Format("Load: {0} ms", sender.LoadTime);
            }));
        }

        void updaterOnServerTimingInfo(RenlefenGridUpdater sender, ulong pingTurnaroundTime, ulong estimatedDelayTime, ulong queueSize)
        {
            if (IsHandleCreated)
                BeginInvoke((Action)(() => lblPingTime.Text = pingTurnaroundTime == 0 ? "" : string.Format("Ping: {0} ms", estimatedDelayTime)));
        }

        // Shows a table (an IQ result or a tool's list) in a grid, nulls as the updaters show them.
        void showDataSet(iGrid g, DataSet ds)
        {
            var t = ds.Tables[0];
            lock (g)
            {
                g.Rows.Clear();
                g.Cols.Clear();
                foreach (DataColumn c in t.Columns)
                    g.Cols.Add(c.ColumnName, c.ColumnName);
                g.Rows.AddRange(t.Rows.Count);
                for (int r = 0; r < t.Rows.Count; r++)
                    for (int c = 0; c < t.Columns.Count; c++)
                    {
                        var cell = g.Cells[r, c];
                        if (t.Rows[r].IsNull(c))
                        {
                            if (showNulls)
                            {
                                cell.Value = "<NULL>";
                                cell.ForeColor = Color.DarkGray;
                            }
                        }
                        else
                            cell.Value = t.Rows[r][c];
                    }
            }
            foreach (iGCol c in g.Cols)
                c.AutoWidth();
        }

        void button8_Click(object sender, EventArgs e)
        {
            executeQuery(ShiftPressed);
        }

        void cmbQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            executeQuery(e.Shift);
        }
    }
}
