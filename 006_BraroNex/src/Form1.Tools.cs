using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;
using Six.Utils.IQ;

namespace BraroNex
{
    public partial class Form1
    {
        /// <summary>
        /// Null when there is no page or its Tag isn't a TabInfo.
        /// </summary>
        TabInfo currentTabInfo()
        {
            return m_currentTab?.Tag as TabInfo;
        }

        // Shows a tool's table in a new tab.
        void showTable(DataSet ds, string title)
        {
            // The title and data go to m_currentTab, so the page addTab makes must be current when
            // it returns.
            addTab();
            m_currentTab.Text = title;
            showDataSet(currentTabInfo().grid, ds);
        }

        static DataSet newTable(params string[] columns)
        {
            // One table whose columns are added by name only, so they are all strings.
            var ds = new DataSet();
            ds.Tables.Add(new DataTable());
            foreach (var c in columns)
                ds.Tables[0].Columns.Add(c);
            return ds;
        }

        void listCurrentRENLEFENConnectionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var ds = newTable("Server", "Username", "Protocol", "Uses", "Ok");
            // Both kinds of connection land as rows of the same table.
            RenlefenGridUpdater.getConnections(ds.Tables[0]);
            MdfGridUpdater.getConnections(ds.Tables[0]);
            showTable(ds, "Connections");
        }

        void showFieldsetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var ti = currentTabInfo();
            if (ti?.gridUpdater == null) return;
            var ds = newTable("Index", "Name", "Type", "Length", "Flags", "KeyNum");
            ti.gridUpdater.GetFieldset(ds.Tables[0]);
            showTable(ds, "Fieldset " + ti.query);
        }

        void hideSystemFieldsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // MDF tabs have no market-data field set.
            var u = currentTabInfo()?.gridUpdater;
            if (u != null && !(u is MdfGridUpdater))
                u.HideSystemFields();
        }

        void saveXMLToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var ti = currentTabInfo();
            if (ti?.gridUpdater == null) return;
            m_saveDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            if (m_saveDialog.ShowDialog(this) != DialogResult.OK) return;
            // WriteSchema stores the column types with the rows, so the file reads back typed. The
            // name is remembered only after the write succeeds.
            ti.gridUpdater.GetDs().WriteXml(m_saveDialog.FileName, XmlWriteMode.WriteSchema);
            m_settings.SetString("IQ", "LastXmlFilename", m_saveDialog.FileName);
        }

        void openHistoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var ti = currentTabInfo();
            if (ti?.gridUpdater == null) return;
            var prl = ti.gridUpdater.getHistPrl(ti.query);
            if (prl == null)
            {
                MessageBox.Show(this, "No history query for " + ti.query, "BraroNex");
                return;
            }
            cmbQuery.Text = prl;
            executeQuery(!m_newTab);
        }

        void g_RequestColHdrToolTipText(object sender, iGRequestColHdrToolTipTextEventArgs e)
        {
            var g = (iGrid)sender;
            // Every grid using this handler must carry a TabInfo in Tag.
            var u = ((TabInfo)g.Tag).gridUpdater;
            if (u != null && !(u is MdfGridUpdater) && e.ColIndex >= 0)
                e.Text = u.GetFieldInfo(g.Cols[e.ColIndex].Text);
        }

        // A news link cell opens its article, kept in a temp file until the program ends.
        void g_CellDoubleClick(object sender, iGCellEventArgs e)
        {
            var g = (iGrid)sender;
            var u = ((TabInfo)g.Tag).gridUpdater;
            if (u == null || e.RowIndex < 0 || e.ColIndex < 0) return;
            // Convert.ToString gives "" for an empty cell, so the prefix test needs no null check.
            var prl = Convert.ToString(g.Cells[e.RowIndex, e.ColIndex].Value);
            if (!prl.StartsWith("/news/")) return;
            try
            {
                // A new GUID per article, so two open articles never share a file.
                var file = Path.Combine(Path.GetTempPath(), string.Format("braronex-{0:N}.html", Guid.NewGuid()));
                File.WriteAllText(file, u.GetNewsArticle(prl, false));
                m_tempFiles.Add(Tuple.Create(file, File.GetLastWriteTime(file)));
                openDocument(file);
            }
            catch (Exception ex)
            {
                logger.lprintf(SysLogLevel.Error, "News {0}: {1}", prl, ex.Message);
                MessageBox.Show(this, ex.Message, "BraroNex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        // The updaters change the grid from their own threads under lock(grid); a sort holds it too.
        void grdResult_BeforeContentsSorted(object sender, EventArgs e)
        {
            // Enter and Exit run on the UI thread and must come in pairs. An Enter without its
            // matching Exit leaves the updater threads waiting on the grid.
            Monitor.Enter(sender);
        }

        void g_AfterContentsSorted(object sender, EventArgs e)
        {
            Monitor.Exit(sender);
        }

        // With braronex/kmg set, numbers of a thousand and more show with k, M or G.
        void GOnCellDynamicContents(object sender, iGCellDynamicContentsEventArgs e)
        {
            if (!m_kmg) return;
            var v = ((iGrid)sender).Cells[e.RowIndex, e.ColIndex].Value;
            var code = v == null ? TypeCode.Empty : Type.GetTypeCode(v.GetType());
            // TypeCode SByte through Decimal are exactly the numeric types. Bools, chars, strings
            // and dates keep their text.
            if (code < TypeCode.SByte || code > TypeCode.Decimal) return;
            var d = Convert.ToDouble(v);
            var a = Math.Abs(d);
            // At most two decimals, with trailing zeros dropped: 1234567 shows as 1.23M, 2000 as
            // 2k and -2500 as -2.5k. Values below 1000 are left unchanged.
            if (a >= 1e9) e.Text = (d / 1e9).ToString("0.##", CultureInfo.CurrentCulture) + "G";
            else if (a >= 1e6) e.Text = (d / 1e6).ToString("0.##", CultureInfo.CurrentCulture) + "M";
            else if (a >= 1e3) e.Text = (d / 1e3).ToString("0.##", CultureInfo.CurrentCulture) + "k";
        }

        void timer1_Tick(object sender, EventArgs e)
        {
            var u = currentTabInfo()?.gridUpdater;
            // The updater labels blank out when the page has no updater. The cache figures come
            // from m_iq either way.
            lblServerInfo.Text = u == null ? "" : u.GetServerInfo();
            lblAvgSize.Text = u == null ? "" : string.Format("Avg size: {0}", u.AverageMessageSize);
            lblUpdRec.Text = u == null ? "" : string.Format("Rec/upd: {0:0.00}", u.RecordsPerUpdates);
            lblNumUpdates.Text = u == null ? "" : string.Format("Updates: {0}", u.NumUpdates);
            lblCacheEntries.Text = string.Format("Cache: {0}", m_iq.CacheSize);
            lblCacheRatio.Text = string.Format("Hits: {0}%", m_iq.CacheHitRatio);
        }

        void displayIQCacheToolStripMenuItem_Click(object sender, EventArgs e)
        {
            showTable(SIXIQ.QueryCache, "IQ cache");
        }

        void listCurrentIQSessionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            showTable(SIXIQ.TicketCache, "IQ sessions");
        }

        void logoutIQToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SIXIQ.TicketCacheBackup = null;
        }

        void showURLToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show(this, m_iq.LastQueryUrl ?? "", "URL");
        }
    }
}
