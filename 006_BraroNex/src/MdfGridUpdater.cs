/*
 * Shows the live results of a query against a ClientSession in an iGrid. Connect obtains a session
 * from a process-wide pool keyed by server, username and password, or a private one when new
 * connections are requested, and blocks until the open result arrives. Subscribe turns the query
 * text into a single ClientRequest and sends it. Each reply is queued on a worker, marshalled onto
 * the grid's UI thread and dispatched by message type to add columns, fill keyed rows and colour
 * changed cells. Connect must run before Subscribe, and Dispose unsubscribes, releases the pooled
 * session and clears the grid.
 */
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;
using Galrenor.ClientAPI;
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace BraroNex
{
    class MdfGridUpdater : RenlefenGridUpdater
    {
        /// <summary>
        /// Reply callbacks hand their work to this worker instead of touching the grid on the
        /// callback thread; the worker then blocks on the grid's Invoke for each reply.
        /// </summary>
        readonly SingleThreadWorker m_worker = new SingleThreadWorker();
        readonly bool m_newConn;
        readonly bool m_showSystemFields;
        /// <summary>
        /// getSession resets this before opening a session and connectionOnOpenResult sets it,
        /// which is how the blocking open learns its outcome.
        /// </summary>
        readonly ManualResetEvent m_connEvent = new ManualResetEvent(false);

        bool connecting = false;
        SessionM connection;
        bool m_first;
        List<ClientRequest> m_req;
        /// <summary>
        /// Shared by every instance and guarded by locking on itself. Keys are
        /// "server!username!password". A session marked failed is moved to its key plus "!fail", so
        /// a later connect with the same credentials opens a new session instead of reusing it.
        /// </summary>
        private static readonly Dictionary<string, SessionM> connections = new Dictionary<string, SessionM>();
        /// <summary>
        /// Written by the open-result callback and read by getSession after the wait; they describe
        /// the most recent open on this instance.
        /// </summary>
        int m_connRes;
        string m_connErr;
        /// <summary>
        /// Static, so request numbers stay distinct across all instances in the process; a
        /// table-agent request is named by the bare number and any other by the number prefixed
        /// with U.
        /// </summary>
        static int m_reqNo;

        /// <summary>
        /// Text appended to a failed SendRequest result when the code is one of these; any other
        /// non-zero code is reported as the bare number.
        /// </summary>
        readonly Dictionary<int, string> m_subErrors = new Dictionary<int, string>
        {
            {-1, "Not ok, the request name is already in use by a previous request."},
            {-2, "Not ok, the request name contains illegal characters."},
            {-3, "Not ok, the requests SQL is illegal."},
        };

        /// <summary>
        /// Makes the ClientSession thread-access initialisation run only in the first constructed
        /// instance of the process.
        /// </summary>
        static bool m_initMdfApi;

        public event OnReadyEventHandler OnReady;
        public event OnServerTimingInfoHandler OnServerTimingInfo;

        /// <summary>
        /// Always 0; this updater keeps no per-message size.
        /// </summary>
        public override int AverageMessageSize
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Lazily captures the text between "select" and the first "from" after it, e.g. "select a,
        /// b from t" gives " a, b ", trimmed to "a, b" for the trigger's column list. The match is
        /// case-sensitive and unanchored, so "SELECT a FROM t" does not match and gets the trigger
        /// without a column list.
        /// </summary>
        Regex m_fieldRe = new Regex("select *?(.*?)from.*");

        public MdfGridUpdater(Logger _logger, bool showNulls, bool showZeros,
            TabPage tab, bool newConn, bool showSystemFields,
            Six.Renlefen.Client.ProxySettings proxy,
            bool get,
            string dataLogFile) : base(_logger, showNulls, showZeros, tab, newConn, showSystemFields, null, get, dataLogFile)
        {
            m_newConn = newConn;
            logger = _logger;
            m_showNulls = showNulls;
            m_showZeros = showZeros;
            m_showSystemFields = showSystemFields;
            if (!m_initMdfApi)
            {
                ClientSession.InitializeThreadAccess();
                m_initMdfApi = true;
            }
        }
        #region table

        /// <summary>
        /// Appends one row per pooled session, including ones marked failed, to the caller's table,
        /// which must already have Server, Username, Uses and Ok columns. Private sessions opened
        /// with the new-connection option are not in the pool and do not appear.
        /// </summary>
        public static void getConnections(DataTable table)
        {
            lock (connections)
            {
                foreach (SessionM c in connections.Values)
                {
                    DataRow connectionRow = table.NewRow();
                    connectionRow["Server"] = c.server;
                    connectionRow["Username"] = c.username;
                    connectionRow["Uses"] = c.uses;
                    connectionRow["Ok"] = c.ok;
                    table.Rows.Add(connectionRow);
                }
            }
        }

        /// <summary>
        /// With new connections off, a pooled session for the same key is reused and its use count
        /// raised without reopening it. Otherwise a session is created, opened and waited on for up
        /// to 60000 ms. The pool lock is held through that wait, so other instances' pool calls
        /// block until the open completes.
        /// </summary>
        private SessionM getSession(string server, string username, string password)
        {
            string key = string.Format("{0}!{1}!{2}", server, username, password);
            lock (connections)
            {
                SessionM s;
                if (m_newConn)
                {
                    // A private session gets an empty key and stays out of the pool, so
                    // releaseSession disposes it at once.
                    s = new SessionM
                    {
                        key = "",
                        ok = true,
                    };
                }
                else
                {
                    if (connections.TryGetValue(key, out s))
                    {
                        s.uses++;
                        logger.lprintf(string.Format("MDF Select: Reusing connection for {0}, uses: {1}", server, s.uses));
                        return s;
                    }

                    s = new SessionM
                    {
                        key = key,
                        ok = true,
                    };
                    // The entry is added before opening; because the lock is still held, no other
                    // caller can see it until the open has succeeded or the entry has been removed
                    // again.
                    connections[key] = s;
                }
                s.server = server;
                s.username = username;
                s.uses = 1;
                s.loggedOn = false;
                s.session = new ClientSession();
                s.session.Fimslist = m_server;
                s.session.ConnectionProblem += connectionOnConnectionProblem;
                s.session.OpenResult += connectionOnOpenResult;
                s.session.ServiceStatusChanged += connectionOnServiceStatusChanged;
                s.session.DataDelivery = "ClientRequest.RequestReply";
                s.session.SetBackgroundMode();
                m_connEvent.Reset();
                // Open uses the instance fields set by Connect rather than this method's
                // parameters; Connect sets both from the same values.
                s.session.Open(m_username, m_password, "FIMS API", 60);
                m_connEvent.WaitOne(60000);
                // On failure the pooled entry is removed, so the next connect with the same
                // credentials tries a fresh session, and the session is disposed before the
                // exception reaches Connect.
                if (m_connRes != (int) ESessionStatus.Ok)
                {
                    if (!m_newConn) connections.Remove(key);
                    s.session.Dispose();
                    throw new Exception(string.Format("Connect failed: {0} {1}", m_connRes, m_connErr));
                }
                return s;
            }
        }

        /// <summary>
        /// Reference-counts pooled sessions, including ones renamed by failSession, since those
        /// stay in the pool. With uses 2, the first release leaves 1 and the second removes and
        /// disposes the session. A session not in the pool, such as a private one, is disposed
        /// directly.
        /// </summary>
        private void releaseSession(SessionM s)
        {
            lock (connections)
            {
                if (connections.ContainsValue(s))
                {
                    s.uses--;
                    if (s.uses <= 0)
                    {
                        connections.Remove(s.key);
                        s.session.Dispose();
                    }
                }
                else
                {
                    // not in table, close session
                    s.session.Dispose();
                }
            }
        }

        /// <summary>
        /// Only the first call for a session has effect, because ok is then false. Renaming the key
        /// rather than removing the entry lets current holders still release it by its new key
        /// while new connects miss it.
        /// </summary>
        private void failSession(SessionM s)
        {
            lock (connections)
            {
                if (connections.ContainsValue(s) && s.ok)
                {
                    s.ok = false;
                    // mark as fail
                    var oldKey = s.key;
                    s.key += "!fail";
                    connections.Remove(oldKey);
                    connections[s.key] = s;
                }
            }
        }
        #endregion

        /// <summary>
        /// Stores the server and credentials used by getSession, shows a wait cursor for the
        /// blocking open and restores the cursor whether or not the open succeeds; failures are
        /// rethrown to the caller.
        /// </summary>
        public void Connect(string server, string username, string password)
        {
            m_tab.Cursor = Cursors.WaitCursor;
            connecting = true;
            m_server = server;
            m_username = username;
            m_password = password;
            logger.lprintf("MDF Select: Connect: {0}, username: {1}", server, username);
            dlog(string.Format("Connect: {0}, username: {1}", server, username));
            try
            {
                connection = getSession(server, username, password);
                m_tab.Cursor = Cursors.Arrow;
                connecting = false;
            }
            catch (Exception)
            {
                connecting = false;
                m_tab.Cursor = Cursors.Arrow;
                throw;
            }
        }

        public override void Dispose()
        {
            m_disposing = true;

            logger.lprintf("MDF Select: Terminating connection to {0}, prl: {1}, numUpdates: {2}", m_server, m_prl,
                numUpdates);
            dlog(string.Format("MDF Select: Terminating connection to {0}, prl: {1}, numUpdates: {2}", m_server, m_prl, numUpdates));
            // Each request is disposed in its own try, so one failure does not stop the rest from
            // being unsubscribed.
            if (m_req != null)
            {
                foreach (var r in m_req)
                {
                    try
                    {

                        logger.lprintf("MDF Select: Unsubscribe: {0}", m_prl);
                        dlog(string.Format("Unsubscribe: {0}", m_prl));
                        r.Dispose();
                    }
                    catch (Exception e)
                    {
                        logger.eprintf(SysLogLevel.Critical, e.Message);
                        logger.lprintf(e.StackTrace);
                    }
                }
                m_req = null;
            }
            // Releases this instance's use of the session; a pooled session is disposed only when
            // no other instance still uses it.
            if (connection != null) releaseSession(connection);
            connection = null;
            if (m_grid != null)
            {
                m_grid.Rows.Clear();
            }
            if (m_timer != null)
            {
                m_timer.Dispose();
            }
            if (m_dataLogger != null)
            {
                m_dataLogger.Dispose();
            }
            // Listeners receive zero timings when the updater is disposed.
            if (OnServerTimingInfo != null)
            {
                OnServerTimingInfo(this, 0, 0, 0);
            }
        }

        /// <summary>
        /// Needs a prior successful Connect, since the request is sent on that session. Resetting
        /// m_rowPos and setting m_first makes the first update rebuild the columns and fill rows
        /// from the top.
        /// </summary>
        public override void Subscribe(iGrid grid, string prl, int aggregateTime)
        {
            m_grid = grid;
            m_prl = prl;
            m_rowPos = 0;

            logger.lprintf("MDF Select: Subscribe: {0}", m_prl);
            dlog(string.Format("Subscribe: {0}", m_prl));
            m_aggregateTime = aggregateTime;
            m_first = true;
            m_req = new List<ClientRequest>();

            // Text containing " tableagent " or " list." in any letter case is sent unchanged.
            // Anything else is wrapped as an update trigger around the whole text, e.g. "select a
            // from t" becomes "create trigger on select a from t for update of a as hit".
            if ((prl.ToLower().Contains(" tableagent ")) || (prl.ToLower().Contains(" list.")))
            {
                // table agent
                var r = new ClientRequest { Name = (m_reqNo++).ToString(), Sql = prl };
                r.RequestReply += OnRequestReply;
                m_req.Add(r);
            }
            else
            {
                // normal agent
                var r = new ClientRequest { Name = "U" + (m_reqNo++).ToString() };
                var m = m_fieldRe.Match(prl);
                if (m.Success)
                {
                    r.Sql = string.Format("create trigger on {0} for update of {1} as hit", prl, m.Groups[1].Value.Trim());
                }
                else
                {
                    r.Sql = string.Format("create trigger on {0} for update as hit", prl);
                }
                r.RequestReply += OnRequestReply;
                m_req.Add(r);
            }

            
            foreach (var r in m_req)
            {
                logger.lprintf(string.Format("MDF Select: Send request {0}: {1}", r.Name, r.Sql));
                int result = connection.session.SendRequest(r);
                // A result of 0 means the request was accepted, and the grid stays hidden with a
                // wait cursor until EndOfFile shows it. Any other result is logged and shown in a
                // message box.
                if (result == 0)
                {
                    m_grid.Visible = false;
                    m_tab.Cursor = Cursors.WaitCursor;
                }
                else
                {
                    var reason = "";
                    if (m_subErrors.ContainsKey(result))
                    {
                        reason = ": " + m_subErrors[result];
                    }
                    logger.lprintf(string.Format("MDF Select: Subscribe: Request failed: {0}{1}", result, reason));
                    dlog(string.Format("Subscribe: Request failed: {0}{1}", result, reason));
                    MessageBox.Show(string.Format("Request failed: {0}{1}", result, reason), "BraroNex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Reply callbacks only queue work; OnRequestReplyDelete takes the same path with the
        /// delete flag set.
        /// </summary>
        void OnRequestReply(string name, short messagetype, MessageData messagedata)
        {
            m_worker.Add(() => __OnRequestReply(name, messagetype, messagedata, false));
        }

        void OnRequestReplyDelete(string name, short messagetype, MessageData messagedata)
        {
            m_worker.Add(() => __OnRequestReply(name, messagetype, messagedata, true));
        }

        /// <summary>
        /// Runs on the worker thread; Invoke is synchronous, so the worker waits until the UI
        /// thread has applied this reply before taking the next one.
        /// </summary>
        void __OnRequestReply(string name, short messagetype, MessageData messagedata, bool del)
        {
            m_grid.Invoke(new Action(() => _OnRequestReply(name, messagetype, messagedata, del)));
        }

        /// <summary>
        /// Counts every reply in numUpdates, including errors and types not listed below, and
        /// disposes the message after handling; a message of an unlisted type is only counted and
        /// disposed.
        /// </summary>
        void _OnRequestReply(string name, short messagetype, MessageData messagedata, bool del)
        {
            try
            {
                numUpdates++;
                switch (messagetype)
                {
                    // A request error: its number and request name are logged and shown, and the
                    // fields read are disposed.
                    case (short)EMessageType.FimsReturn:
                        MessageField numberField = messagedata.GetFieldByID((short)FIDS.Number);
                        MessageField nameField = messagedata.GetFieldByID((short)FIDS.RequestName);
                        string txt = "Request Error: " + numberField.GetValueAsString() + ": " + nameField.GetValueAsString();
                        logger.eprintf(SysLogLevel.Critical, string.Format("MDF Select: Request error: {0}", txt));
                        numberField.Dispose();
                        nameField.Dispose();
                        m_tab.Cursor = Cursors.Arrow;
                        MessageBox.Show(txt, "BraroNex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        break;

                    case (short)EMessageType.TupleUpdate:
                        processUpdate(messagedata);
                        break;
                    case (short)EMessageType.RecordUpdate:
                        processUpdate(messagedata);
                        break;

                    // Clears the grid and preallocates 100 blank rows that updates fill from
                    // m_rowPos onward.
                    case (short)EMessageType.StartOfFile: // Send when new file transfer is started (Not used when SendAll is used.)
                        m_grid.Rows.Clear();
                        m_grid.Rows.AddRange(100);
                        break;

                    case (short)EMessageType.EndOfFile: // Send when last file transfer mesaage is sent (Not used when SendAll is used.)
                        // Trims preallocated rows that were never filled, e.g. 100 rows with
                        // m_rowPos 37 loses the last 63, then sizes columns, reveals the grid and
                        // raises OnReady.
                        if (m_grid.Rows.Count > m_rowPos)
                        {
                            m_grid.Rows.RemoveRange(m_rowPos, m_grid.Rows.Count - m_rowPos);
                        }
                        foreach (iGCol c in m_grid.Cols)
                        {
                            c.AutoWidth();
                        }
                        m_grid.Visible = true;
                        m_tab.Cursor = Cursors.Arrow;
                        if (OnReady != null)
                        {
                            OnReady(this);
                        }
                        break;
                }
                messagedata.Dispose();
            }
            catch (Exception e)
            {
                logger.eprintf(SysLogLevel.Critical, e.Message);
            }
        }

        /// <summary>
        /// On the first update the columns are rebuilt: Row first, then _Key when system fields are
        /// shown, then one per field in this message, keyed by field id and titled by its FIDS
        /// name. A 300 ms timer is also started then. m_first is cleared only after the data is
        /// written, so the first rows are not coloured as changes.
        /// </summary>
        private void processUpdate(MessageData messagedata)
        {
            try
            {
                if (m_first)
                {
                    m_grid.Cols.Clear();

                    iGCol colh = m_grid.Cols.Add("Row", "Row");
                    colh.CellStyle.BackColor = Color.LightGray;
                    colh.Order = 0;

                    if (m_showSystemFields)
                    {
                        var c = m_grid.Cols.Add("_Key", "_Key");
                        c.CellStyle.BackColor = SystemFieldBackColor;
                    }

                    m_timer = new System.Threading.Timer(timer, null, 300, 300);
                    dlog("-- Fields ---");
                    for (int i = 0; i < messagedata.NumFields; i++)
                    {
                        var f = messagedata.GetField(i);
                        dlog(string.Format("{0} {1}", ((FIDS)f.Id).ToString(), f.DataType));
                        m_grid.Cols.Add(f.Id.ToString(), ((FIDS)f.Id).ToString());
                    }
                    dlog("-------------");
                }
                processUpdateData(messagedata);
                if (m_first)
                {
                    m_first = false;
                }
            }
            catch (Exception e)
            {
                logger.eprintf(SysLogLevel.Critical, e.Message);
            }
        }

        /// <summary>
        /// Builds a row key from AckKey1, AckKey2 and DDMMYY joined with slashes, with a missing
        /// second or third part as empty text, e.g. "X/Y/". When AckKey1 is empty the key is the
        /// current row position, so each such message gets a new row.
        /// </summary>
        private void processUpdateData(MessageData messagedata)
        {
            try
            {
                string key1 = messagedata.GetFieldAsStringByID((short)FIDS.AckKey1);
                string key2 = messagedata.GetFieldAsStringByID((short)FIDS.AckKey2);
                if (key2 == null) key2 = "";

                string key3 = messagedata.GetFieldAsStringByID((short)FIDS.DDMMYY);
                if (key3 == null) key3 = "";

                string key = string.Format("{0}/{1}/{2}", key1, key2, key3);
                if (string.IsNullOrEmpty(key1))
                {
                    // agent does not send information
                    key = m_rowPos.ToString();
                }
                // An unknown key takes the next preallocated row, adding 100 more when all are
                // used, and gets its position in the Row cell; a known key updates its existing
                // row in place.
                if (!m_grid.Rows.KeyExists(key))
                {
                    if (m_rowPos >= m_grid.Rows.Count)
                    {
                        m_grid.Rows.AddRange(100);
                    }
                    var r = m_grid.Rows[m_rowPos];
                    r.Cells[0].Value = m_rowPos;
                    m_rowPos++;
                    r.Key = key;
                    if (m_showSystemFields)
                    {
                        r.Cells["_Key"].Value = key;
                    }
                    processUpdateFields(r, messagedata);
                }
                else
                {
                    processUpdateFields(m_grid.Rows[key], messagedata);
                }
            }
            catch (Exception e)
            {
                logger.eprintf(SysLogLevel.Critical, e.Message);
            }
        }

        /// <summary>
        /// Writes each field into the cell of the column keyed by its id, adding the column when
        /// the row has no such cell. diff, the change from the previous cell value, picks the
        /// colour: NaN for no numeric comparison, positive for up, negative for down, zero for
        /// same.
        /// </summary>
        private void processUpdateFields(iGRow r, MessageData messagedata)
        {
            for (int i = 0; i < messagedata.GetNumFields(); i++)
            {
                double diff = Double.NaN;

                MessageField f = messagedata.GetField(i);

                iGCell c;
                try
                {
                    c = r.Cells[f.Id.ToString()];
                }
                catch
                {
                    // add the column
                    m_grid.Cols.Add(f.Id.ToString(), ((FIDS)f.Id).ToString());
                    c = r.Cells[f.Id.ToString()];
                }

                switch (f.DataType)
                {
                    // If the old value was not an Int64, such as an empty string, diff is NaN. A
                    // zero hidden by m_showZeros keeps the difference from the old value, so 5 to
                    // 0 is coloured as a fall, whereas a hidden double zero gets NaN.
                    case (short)EMessageFieldType.INT64:
                        Int64 i64 = f.GetValueAsInt64();
                        diff = i64 - ((c.Value as Int64?) ?? Double.NaN);
                        if (m_showZeros)
                        {
                            c.Value = i64;
                        }
                        else
                        {
                            if (i64 == 0)
                            {
                                c.Value = "";
                            }
                            else
                            {
                                diff = (c.Value is Int64) ? i64 - ((Int64)c.Value) : Double.NaN;
                                c.Value = i64;
                            }
                        }
                        break;
                    case (short)EMessageFieldType.Double:
                        double dbl = f.GetValueAsDouble();
                        diff = dbl - ((c.Value as Double?) ?? Double.NaN);
                        if (m_showZeros)
                        {
                            c.Value = dbl;
                        }
                        else
                        {
                            // Doubles below 0.000001 in magnitude count as zero and are shown
                            // blank.
                            if (Math.Abs(dbl) < 0.000001)
                            {
                                c.Value = "";
                                diff = Double.NaN;
                            }
                            else
                            {
                                diff = (c.Value is double) ? dbl - ((double)c.Value) : Double.NaN;
                                c.Value = dbl;
                            }
                        }
                        break;

                    // Strings and nulls get diff 0 and so the same-value colour, even when the
                    // text changed.
                    case (short)EMessageFieldType.String:
                        c.Value = f.GetValueAsString();
                        diff = 0;
                        break;

                    case (short)EMessageFieldType.Null:
                        c.Value = m_showNulls ? "<NULL>" : "";
                        c.ForeColor = Color.DarkGray;
                        diff = 0;
                        break;

                    // Nested record fields are written into this same row by recursion; the
                    // record's own cell keeps diff NaN.
                    case (short)EMessageFieldType.Record:
                        processUpdateFields(r, f.GetValueAsRecord());
                        break;
                }

                // Colouring happens only after the first message and while m_updateSpeed is below
                // 400. Each coloured cell is queued with an expiry BlippTime milliseconds ahead,
                // and its AuxValue is raised by one per queued entry.
                if (!m_first)
                {
                    if (m_updateSpeed < 400)
                    {
                        if (Double.IsNaN(diff))
                        {
                            c.BackColor = BlippStringBackColor;
                            c.ForeColor = BlippStringForeColor;
                        }
                        else if (diff > 0)
                        {
                            c.BackColor = BlippUpBackColor;
                            c.ForeColor = BlippUpForeColor;
                        }
                        else if (diff < 0)
                        {
                            c.BackColor = BlippDownBackColor;
                            c.ForeColor = BlippDownForeColor;
                        }
                        else
                        {
                            c.BackColor = BlippSameBackColor;
                            c.ForeColor = BlippSameForeColor;
                        }

                        if (c.AuxValue == null)
                        {
                            c.AuxValue = 0;
                        }
                        c.AuxValue = (int)c.AuxValue + 1;

                        m_blippar.Enqueue(new BlippInfo { time = DateTime.Now.AddMilliseconds(Form1.MainForm.BlippTime), cell = c });
                    }
                }
            }
        }

        private void connectionOnServiceStatusChanged(string service, bool up)
        {
            logger.lprintf(string.Format("MDF Select: Service status changed: {0} {1}", service, up));
        }

        /// <summary>
        /// Stores the result for getSession and sets the event last, so the values are in place
        /// before the waiting open reads them.
        /// </summary>
        private void connectionOnOpenResult(int result, string errormessage)
        {
            m_connRes = result;
            m_connErr = errormessage;
            logger.lprintf(string.Format("MDF Select: Session open result: {0} {1}", result, errormessage));
            if (result == (int)ESessionStatus.Ok)
            {
                connecting = false;
            }
            m_connEvent.Set();
        }

        private void connectionOnConnectionProblem(int problemtype, int problemid, int time, string errormessage)
        {
            logger.eprintf(SysLogLevel.Critical,
                string.Format("MDF Select: Connection problem: type: {0}, id: {1}: {2}", problemtype, problemid, errormessage));
        }

        /// <summary>
        /// Adds one row per grid column, named by its header text, to the caller's table, which
        /// needs a Name column.
        /// </summary>
        public override void GetFieldset(DataTable tab)
        {
            foreach (iGCol c in m_grid.Cols)
            {
                DataRow r = tab.NewRow();
                r["Name"] = c.Text;
                tab.Rows.Add(r);
            }
        }

        /// <summary>
        /// Copies the grid into a new single-table DataSet under a lock on m_grid. Columns are
        /// named by header text, which must be distinct for DataTable to accept them; empty cells
        /// become DBNull, and rows are loaded as unchanged.
        /// </summary>
        public override DataSet GetDs()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            ds.Tables.Add(dt);
            lock (m_grid)
            {
                foreach (iGCol c in m_grid.Cols)
                {
                    dt.Columns.Add(c.Text);
                }

                dt.BeginLoadData();
                foreach (iGRow r in m_grid.Rows)
                {
                    object[] arr = new object[m_grid.Cols.Count];

                    for (int i = 0; i < r.Cells.Count; i++)
                    {
                        arr[i] = r.Cells[i].Value ?? DBNull.Value;
                    }
                    dt.LoadDataRow(arr, true);
                }
                dt.EndLoadData();
            }
            return ds;
        }
    }

    /// <summary>
    /// One session entry, used both in the pool and for private sessions. uses is the reference
    /// count, key is the pool key (empty for a private session, suffixed "!fail" once failed) and
    /// ok turns false when failSession marks it.
    /// </summary>
    class SessionM
    {
        public ClientSession session;
        public int uses;
        public bool loggedOn;
        public string key;
        public string server;
        public string username;
        public bool ok;
    }

}
