/*
 * Shows the live records of one Renlefen streaming subscription in an iGrid on a tab page and
 * briefly colours cells whose values change. Connect builds a server address, takes a client
 * session from getSession and attaches the client's event handlers. Subscribe then starts the
 * subscription on a thread-pool thread. From there the client drives the grid: the field set
 * arrives, the table is built once, record updates add, change or delete rows, and the end of the
 * initial load shows the grid and raises OnReady. Changed cells are queued, and a 300 ms timer
 * restores their colours once each highlight expires. Dispose unsubscribes, releases the session
 * and clears the rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using Six.Renlefen.Client1;
using EvteRio.Windows.iGridLib;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using Dranono.Utils4;
using System.IO;
using System.Web;

namespace BraroNex
{

    /// <summary>
    /// Every handler that touches the grid either marshals to the grid's thread with Invoke or
    /// takes lock(m_grid), because the client and the timer call in from other threads.
    /// </summary>
    public class RenlefenGridUpdater : IDisposable {
        private RenlefenStreamingClient connection;
        private Subscription m_subscription;
        /// <summary>
        /// Sessions shared between updaters, keyed "address!username!password" and guarded by
        /// locking this dictionary itself. A failed session stays in the map under its key with
        /// "!fail" appended until its last user releases it.
        /// </summary>
        private readonly static Dictionary<string,Session1> connections = new Dictionary<string,Session1>();
        protected Logger logger;
        protected bool m_showNulls = true;
        protected bool m_showZeros;
        protected iGrid m_grid;
        /// <summary>
        /// Raised by OnRecordUpdate and sampled by timer to compute m_updateSpeed. Before the table
        /// is initialised, only the first update of each batch is counted, because the loop returns
        /// there.
        /// </summary>
        protected int numUpdates = 0;
        protected string m_prl = "";
        protected bool m_initialized = false;
        /// <summary>
        /// Cells that are currently highlighted, each with the time its highlight ends. resetColors
        /// reads only from the front and stops at the first entry that has not expired.
        /// </summary>
        protected readonly Queue<BlippInfo> m_blippar = new Queue<BlippInfo>();
        protected System.Threading.Timer m_timer;
        /// <summary>
        /// ulong.MaxValue means no latency-test row is known. addRow sets it to the record id of
        /// the row whose "Id" is "LATENCYW" and whose "Mkt" is "TEST". UpdateFields then computes
        /// delays for that row.
        /// </summary>
        protected ulong m_rowIdLatency = ulong.MaxValue;
        protected readonly Stopwatch m_sw = new Stopwatch();
        protected Color BlippUpBackColor = Color.Blue;
        protected Color BlippUpForeColor = Color.White;
        protected Color BlippDownBackColor = Color.Red;
        protected Color BlippDownForeColor = Color.White;
        protected Color BlippSameBackColor = Color.White;
        protected Color BlippSameForeColor = Color.Black;
        protected Color BlippNullForeColor = Color.DarkGray;
        protected Color BlippStringBackColor = Color.Green;
        protected Color BlippStringForeColor = Color.White;
        protected Color SystemFieldBackColor = Color.LightYellow;
        protected Color KeyFieldBackColor = Color.Linen;
        protected Color HiddenFieldBackColor = Color.WhiteSmoke;

        /// <summary>
        /// Index of the next row that addRow fills. InitTable pre-adds one blank row per expected
        /// record. addRow fills those rows in order and appends new rows after them. ClearTable
        /// sets it back to 0.
        /// </summary>
        protected int m_rowPos = 0;
        /// <summary>
        /// Number of updates counted in the last three timer ticks (about 900 ms). blippaCell
        /// compares it with 400 and 360000 to decide whether to highlight and whether to write
        /// values at all.
        /// </summary>
        protected int m_updateSpeed = 0;
        protected int updcnt = 0;
        protected int lastNumUpdates = 0;

        protected string m_server;
        protected int m_port;
        protected string m_username;
        protected string m_password;
        private bool m_compression;
        protected bool m_disposing;
        protected int m_aggregateTime;
        private int m_version;
        protected readonly TabPage m_tab;
        private readonly bool m_newConn;
        private Session1 m_sess;
        private FieldInfo[] m_fieldSet;
        private readonly bool m_showSystemFields;
        private readonly ProxySettings m_proxy;
        protected readonly bool m_get;
        protected readonly StreamWriter m_dataLogger;

        public delegate void OnReadyEventHandler(RenlefenGridUpdater sender);
        public event OnReadyEventHandler OnReady;

        public delegate void OnServerTimingInfoHandler(RenlefenGridUpdater sender, ulong pingTurnaroundTime, ulong estimatedDelayTime, ulong queueSize);
        public event OnServerTimingInfoHandler OnServerTimingInfo;


        public RenlefenGridUpdater(Logger _logger, bool showNulls, bool showZeros, TabPage tab, bool newConn, bool showSystemFields, ProxySettings proxy, bool get, string dataLogFile) {
            m_newConn = true;
            m_tab = tab;
            logger = _logger;
            m_showNulls = showNulls;
            m_showZeros = showZeros;
            m_showSystemFields = showSystemFields;
            m_proxy=proxy;
            m_get = get;
            // The data log is opened only when a path is given. It overwrites any existing file
            // and is written as UTF-8 through a 10 KB buffer. When there is no path, dlog writes
            // nothing.
            if(!string.IsNullOrEmpty(dataLogFile)) {
                logger.lprintf("Creating data log file {0}", dataLogFile);
                m_dataLogger = new StreamWriter(dataLogFile,false, System.Text.Encoding.UTF8,1024*10);
            }
        }

        protected void dlog(string s) {
            if(m_dataLogger != null) {
                // Each line starts with the local time to the millisecond, such as "14:03:07.125
                // Subscribe: ...".
                m_dataLogger.WriteLine( DateTime.Now.ToString("HH:mm:ss.fff" ) + " " + s );
            }
        }
        /// <summary>
        /// Adds one row per shared session to a caller's table, which must already have the columns
        /// Server, Username, Protocol, Uses and Ok. Sessions created as new connections are not
        /// kept in the map, so they are not listed.
        /// </summary>
        public static void getConnections(DataTable table) {
            lock(connections) {
                foreach ( Session1 sess1 in connections.Values ) {
                    var row = table.NewRow();
                    row[ "Server" ] = sess1.server;
                    row[ "Username" ] = sess1.username;
                    row[ "Protocol" ] = 1;
                    row[ "Uses" ] = sess1.uses;
                    row[ "Ok" ] = sess1.ok;
                    table.Rows.Add( row );
                }
            }
        }

        /// <summary>
        /// The key joins address, username and password, so "v2:host:9000", "u" and "p" give
        /// "v2:host:9000!u!p". When m_newConn is set, a fresh session with an empty key is made and
        /// not stored. Otherwise a stored session is reused and its use count raised. A missing one
        /// is stored before its client is created.
        /// </summary>
        private Session1 getSession(string address, string username, string password, string server) {
            var key = string.Format( "{0}!{1}!{2}", address, username, password );
            lock(connections) {
                Session1 sess1;
                if ( m_newConn ) {
                    sess1 = new Session1()  { key = "", ok = true };
                } else {
                    if ( connections.TryGetValue( key, out sess1 ) ) {
                        sess1.uses++;
                        // A reused session returns with loggedOn already true, so Connect does not
                        // call connection.Connect again for it.
                        return sess1;
                    } else {
                        sess1 = new Session1() { server = server, username = username, key = key, ok = true };
                        connections[ key ] = sess1;
                    }
                }

                sess1.uses = 1;
                // Every session that reaches this point gets a new client and starts with one
                // user. loggedOn is false so that the first Connect logs on.
                sess1.session = RenlefenStreamingClient.Create( address, username, password, -1, m_proxy );
                sess1.loggedOn = false;

                return sess1;
            }
        }

        /// <summary>
        /// Acts only on a session that is in the map and still ok. Re-keying it with "!fail" lets
        /// the next getSession for the same address, user and password create a new session. The
        /// failed one stays in the map until releaseSession drops its last use under the new key.
        /// </summary>
        private void failSession(Session1 s) {
            lock(connections) {
                if(connections.ContainsValue(s)) {
                    if(s.ok) {
                        s.ok=false;
                        var oldKey = s.key;
                        s.key += "!fail";
                        connections.Remove(oldKey);
                        connections[s.key] = s;
                    }
                }
            }
        }
        /// <summary>
        /// A shared session loses one use and is removed from the map and disposed when no uses
        /// remain. A session that is not in the map is disposed at once.
        /// </summary>
        private void releaseSession(Session1 s) {
            lock(connections) {
                if(connections.ContainsValue(s)) {
                    --s.uses;
                    if(s.uses<=0) {
                        connections.Remove(s.key);
                        s.session.Dispose();
                    }
                }
                else {
                    s.session.Dispose();
                }
            }
        }

        #region RENLEFEN
        public virtual void Connect(string server, int port, string username, string password, bool compression, int version){
            m_tab.Cursor = Cursors.WaitCursor;
            m_version=version;
            m_server=server;
            m_port = port;
            m_username=username;
            m_password=password;
            m_compression=compression;
            // A port given in the server text overrides the port argument. For example,
            // "myhost:9001" with port 8000 connects to myhost on 9001. An empty string, or one
            // made only of colons, is rejected. A port that is not numeric makes int.Parse throw.
            string[] parts = server.Split( ":".ToCharArray(),StringSplitOptions.RemoveEmptyEntries );

            if(parts.Length==0) {
                throw new Exception( "Invalid address" );
            }
            if ( parts.Length > 1 ) {
                port = int.Parse( parts[ 1 ].Trim() );
                server = parts[ 0 ].Trim();
            }

            m_server=server;
            logger.lprintf( "RENLEFEN: V1 Connect: {0}, port: {1}, compression: {2}, username: {3}", server, port, compression, username );
            dlog( string.Format("Connect: {0}, port: {1}, username: {2}", server, port, username ) );
            string address;
            // Version 1 addresses carry a compression flag, as in "v1:myhost:9001,c" or
            // "v1:myhost:9001,u". Any other version gives "v2:myhost:9001". The server label
            // passed to getSession always includes the flag.
            if ( version == 1 ) {
                address = "v1:" + m_server + ":" + port + "," + (compression ? "c" : "u");
            } else {
                address = "v2:" + m_server + ":" + port;
            }
            m_sess = getSession( address, username, password,m_server+":"+port+","+(compression?"c":"u") );
            connection = m_sess.session;
            // The handlers are added to the session's client each time Connect runs, whether or
            // not that client is shared with other updaters.
            connection.OnClearTable += OnClearTable;
            connection.OnDisconnected += OnDisconnected;
            connection.OnError += OnError;
            connection.OnFieldsetReceived += OnFieldsetReceived;
            connection.OnInitTable += OnInitTable;
            connection.OnRecordUpdate += OnRecordUpdate;
            connection.OnTableFilled += OnTableFilled;
            connection.OnTimingInfo += cOnTimingInfo;

            // Logs on only once per session, so a shared session that is already connected is not
            // connected again.
            if ( !m_sess.loggedOn ) {
                connection.Connect();
                m_sess.loggedOn = true;
            }
        }

        private void cOnTimingInfo(ulong pingTurnaroundTime, ulong estimatedDelayTime) {
            // The client reports no queue size, so listeners always receive 0 for it.
            var evt = OnServerTimingInfo;
            if (evt != null) evt(this, pingTurnaroundTime,estimatedDelayTime,0);
        }

        /// <summary>
        /// The grid stays hidden until TableFilled makes it visible. The subscribe call runs on a
        /// thread-pool thread, so the caller returns at once. Updaters created with get set are
        /// refused.
        /// </summary>
        public virtual void Subscribe(iGrid grid,string prl, int aggregateTime) {
            if(m_get) throw new Exception( "Get not supported for V1" );
            m_grid = grid;
            m_prl = prl;
            logger.lprintf( "RENLEFEN: Subscribe: {0}", m_prl );
            dlog( string.Format("Subscribe: {0}", m_prl ) );
            m_grid.Visible=false;
            m_aggregateTime = aggregateTime;
            ThreadPool.QueueUserWorkItem( startSubscribe );
        }

        private void startSubscribe(object x) {
            // Timing starts when the subscription is requested. OnTableFilled stops it, and
            // LoadTime reports the result.
            m_sw.Start();
            // A link lost before the reply fails the subscribe on this pool thread, where an
            // uncaught exception would end the program; the disconnect is reported by OnDisconnected.
            try {
                connection.Subscribe( m_prl, m_aggregateTime, out m_subscription );
            } catch(Exception ex) {
                logger.eprintf( SysLogLevel.ERR, ex.Message );
            }
        }

        public virtual void Dispose(){
            // Set first so that errors and disconnects raised during teardown show no message
            // boxes and do not mark the shared session failed.
            m_disposing = true;
            logger.lprintf( "RENLEFEN: Terminating connection to {0}, prl: {1}, numUpdates: {2}", m_server, m_prl, numUpdates );
            dlog( string.Format("RENLEFEN: Terminating connection to {0}, prl: {1}, numUpdates: {2}", m_server, m_prl, numUpdates ) );

            if ( m_subscription != null ) {
                try {
                    logger.lprintf( "RENLEFEN: Unsubscribe: {0}", m_prl );
                    dlog( string.Format("Unsubscribe: {0}", m_prl ) );
                    // A failed unsubscribe is only logged, so the session is still released and
                    // the grid still cleared.
                    connection.Unsubscribe( m_subscription );
                } catch(Exception ex) {
                    logger.eprintf( SysLogLevel.ERR, ex.Message );
                    logger.lprintf(ex.StackTrace);
                } 
                m_subscription = null;
            }


            if ( connection != null ) {
                logger.lprintf( "RENLEFEN: Closing connection" );
                dlog( "Closing connection" );
                releaseSession( m_sess );
                logger.lprintf( "RENLEFEN: Connection closed" );
                connection = null;
            }
            if(m_grid!=null)m_grid.Rows.Clear();
            m_timer?.Dispose();
            m_dataLogger?.Dispose();
            var evt = OnServerTimingInfo;
            // A final all-zero timing report tells listeners that this updater has stopped.
            if (evt != null) evt(this, 0, 0, 0);
        }

        /// <summary>
        /// Runs on the grid's thread through the Invoke in OnTableFilled. Every column is sized to
        /// its loaded content before OnReady is raised and the grid is shown.
        /// </summary>
        void TableFilled( Subscription subscription ) {
            foreach ( iGCol col in m_grid.Cols ) {
                col.AutoWidth();
            }
            var evt = OnReady;
            if (evt != null) evt(this);
            m_grid.Visible = true;
            m_grid.Invoke( new Action( () => { m_tab.Cursor = Cursors.Arrow; } ) );
        }

        private void OnTableFilled( Subscription subscription ) {
            m_sw.Stop();
            logger.lprintf("RENLEFEN: Initial load finished");
            dlog("Initial load finished");
            m_grid.Invoke( new Action( () => { TableFilled( subscription); } ) );
        }

        /// <summary>
        /// Rows are keyed by the record id as a string. A record id that already has a row is
        /// ignored entirely, so a repeated Insert or Add changes nothing.
        /// </summary>
        private void addRow( Subscription subscription, ulong recordid, Field[] fields, string _key ) {
            lock ( m_grid ) {
                var rowExists = false;

                var recId = recordid.ToString();

                if ( !m_grid.Rows.KeyExists( recId ) ) {
                    // Reuses the blank rows made by InitTable before appending. For example, with
                    // three rows pre-added, the first three records fill rows 0 to 2 and get Row
                    // values 1 to 3, and the fourth appends a new row.
                    var grow = ( m_rowPos < m_grid.Rows.Count ) ? m_grid.Rows[ m_rowPos ] : m_grid.Rows.Add();
                    m_rowPos++;

                    grow.Cells[ "Row" ].Value = m_rowPos;
                    grow.Key = recId;
                    if ( m_showSystemFields ) {
                        grow.Cells[ "_Key" ].Value = _key;
                        grow.Cells[ "_RecordId" ].Value = recordid;
                    }

                    foreach ( Field f in fields ) {
                        // Marks the latency-test row: the column at the field's Id is headed "Id"
                        // and the value is "LATENCYW". The check below then confirms or clears it.
                        if(m_grid.Cols[f.FieldInfo.Id].Text.ToString()=="Id" && f.Value?.ToString()=="LATENCYW") {
                            m_rowIdLatency = recordid;
                        }

                        iGCell cell = grow.Cells[ f.FieldInfo.Id ];
                        if ( ( f.Value == null || f.Value == DBNull.Value ) && m_showNulls ) {
                            cell.Value = "<NULL>";
                            cell.ForeColor = Color.DarkGray;
                        } else {
                            cell.Value = f.Value;
                            cell.ForeColor=BlippSameForeColor;
                        }
                        if ( rowExists ) {
                            cell.BackColor = BlippSameBackColor;
                            cell.AuxValue = 1;
                            m_blippar.Enqueue( new BlippInfo { 
                                time= DateTime.Now.AddMilliseconds( Form1.MainForm.BlippTime ),
                                cell = cell
                            } );
                        }
                    }
                    // A second pass over all cells of the row. Columns this update did not carry
                    // also show "<NULL>" when null display is on.
                    foreach(iGCell cell in grow.Cells) {
                        if ( cell.Value == null || cell.Value == DBNull.Value ) {
                            if ( m_showNulls ) {
                                cell.Value = "<NULL>";
                                cell.ForeColor = Color.DarkGray;
                            }
                        } 
                    }
                    // The candidate stays only if the same update has an "Mkt" field equal to
                    // "TEST". This runs for every added row, so a later row without that value
                    // also clears a latency row found earlier.
                    if(m_rowIdLatency!=ulong.MaxValue) {
                        var name = fields.Where(f=>m_grid.Cols[f.FieldInfo.Id].Text.ToString()=="Mkt").Select(f=>f.Value?.ToString()).FirstOrDefault();
                        if(name==null || name != "TEST") {
                            m_rowIdLatency = ulong.MaxValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes by record-id key, which keeps m_rowPos unchanged. An id with no row is logged as
        /// a warning and otherwise ignored.
        /// </summary>
        private void DeleteRow( ulong recId ) {
            lock ( m_grid ) {
                var recIdStr = recId.ToString();
                if ( m_grid.Rows.KeyExists( recIdStr ) ) {
                    var delrow = m_grid.Rows[ recIdStr ];
                    m_grid.Rows.RemoveAt( delrow.Index );
                } else {
                    logger.eprintf( SysLogLevel.WARNING, "Delete on nonexistent record: id: {0}, prl: {1}", recId, m_prl );
                }
            }

        }

        /// <summary>
        /// Insert and Add both go to addRow. Update types other than the four handled here are
        /// dropped.
        /// </summary>
        private void RecordUpdate( Subscription subscription, UpdateType updateType, ulong recordid, Field[] fields,string key) {
            switch ( updateType ) {
                case UpdateType.Insert:
                    addRow( subscription, recordid, fields,key );
                    break;
                case UpdateType.Add:
                    addRow( subscription, recordid, fields,key );
                    break;
                case UpdateType.Update:
                    UpdateFields( subscription, recordid, fields );
                    break;
                case UpdateType.Delete:
                    DeleteRow( recordid );
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The data log records every update of the batch, even before the table is initialised.
        /// The grid then receives updates only once OnInitTable has run. Until then the loop
        /// returns and the rest of the batch is lost.
        /// </summary>
        private void OnRecordUpdate( Subscription subscription,Update[] updates) {
            if (m_dataLogger != null) {
                foreach (var fields in updates) {
                    var sb = new StringBuilder();
                    sb.Append( string.Format("{0} {1} {2}", fields.UpdateType, fields.RecordId, fields.Key ));
                    foreach ( Field f in fields.Fields ) {
                        sb.Append(' ');
                        sb.Append( f.FieldInfo.Nm );
                        sb.Append( '=' );
                        sb.Append( f.Value??"<NULL>" );
                    }
                    dlog(sb.ToString());
                }
            }

            foreach (var update in updates) {
                ++ numUpdates;
                if(!m_initialized) {
                    return;
                }
                switch(update.UpdateType) {
                    case UpdateType.Insert:
                    case UpdateType.Delete:
                        // Inserts and deletes run on the grid's thread through a synchronous
                        // Invoke, so the client thread waits until they finish.
                        m_grid.Invoke( new Action(
                            () => {
                                RecordUpdate(subscription, update.UpdateType, update.RecordId, update.Fields, update.Key);
                            } ) );
                        break;
                    case UpdateType.Add:
                        // Adds and field updates run on the calling thread. addRow and
                        // UpdateFields take lock(m_grid) themselves.
                        addRow(subscription, update.RecordId, update.Fields, update.Key);
                        break;
                    case UpdateType.Update:
                        UpdateFields(subscription, update.RecordId, update.Fields);
                        break;
                }
            }
        }

        /// <summary>
        /// Compares the new value with the cell's current one to find the direction of change. A
        /// diff above zero means up (blue), below zero means down (red), NaN means a string change
        /// (green) and 0 means same. For example, an old value of 10.5 and a new value of 10.25
        /// give -0.25, so the cell is coloured as down.
        /// </summary>
        private void blippaCell(Field f,string fn, iGCell c) {
            double diff = 0;

            if(f.Value == null && m_showNulls) {
                c.Value = "<NULL>";
                c.ForeColor = BlippNullForeColor;
            } else if (c.Value != null && c.Value != DBNull.Value && c.Value.ToString()!="<NULL>"){
                if(f.Value is DateTime) {
                    var d1 = (DateTime)c.Value;
                    var d2 = (DateTime)f.Value;
                    if ( d2 > d1 ) {
                        diff = 1;
                    } else if(d2<d1){
                        diff = -1;
                    }
                }
                else if(f.Value is decimal) {
                    diff = (double)((decimal)f.Value - (decimal)c.Value);
                }
                else if(f.Value is double) {
                    diff = (double)f.Value - (double)c.Value;
                }
                else if(f.Value is float) {
                    diff = (float)f.Value - (float)c.Value;
                }
                else if(f.Value is int) {
                    diff = (int)f.Value - (int)c.Value;
                }
                else if(f.Value is uint) {
                    diff = (double)(uint)f.Value - (uint)c.Value;
                }
                else if(f.Value is long) {
                    diff = (long)f.Value - (long)c.Value;
                }
                else if(f.Value is string) {
                    diff = Double.NaN;
                }
            }

            // Fields named "Tm" always take the new value and are never highlighted.
            if(fn=="Tm") {
                c.Value = f.Value;
                return;
            }

            // The new value is written only below 360000 updates per sample, and highlighted only
            // below 400. For example, with 250 updates the cell is updated and coloured, and with
            // 1000 updates it is updated without colour.
            if(m_updateSpeed < 360000 ) {
                c.Value = f.Value;
            }
            if(m_updateSpeed < 400 ) {
                if(Double.IsNaN(diff)) {
                    c.BackColor = BlippStringBackColor;
                    c.ForeColor = BlippStringForeColor;
                } else if ( diff > 0 ) {
                    c.BackColor = BlippUpBackColor;
                    c.ForeColor = BlippUpForeColor;
                } else if ( diff < 0 ) {
                    c.BackColor = BlippDownBackColor;
                    c.ForeColor = BlippDownForeColor;
                } else {
                    c.BackColor = BlippSameBackColor;
                    c.ForeColor = BlippSameForeColor;
                }

                // AuxValue counts the highlights still pending on the cell. resetColors lowers it
                // per expired entry and restores the colours only at zero, so a cell hit twice
                // stays coloured until its last highlight ends.
                if(c.AuxValue==null) c.AuxValue = 0;
                c.AuxValue = (int)c.AuxValue + 1;


                m_blippar.Enqueue( new BlippInfo { 
                    time = DateTime.Now.AddMilliseconds( Form1.MainForm.BlippTime ), 
                    cell=c
                } );
            }
        }

        /// <summary>
        /// Unknown record ids are logged and skipped. Columns are found by the field's name in the
        /// subscription's field set. An error on one field is swallowed, and the remaining fields
        /// are still applied.
        /// </summary>
        private void UpdateFields( Subscription subscription, ulong recordid, Field[] fields ) {
            lock ( m_grid ) {
                var recId = recordid.ToString();
                iGRow row;
                try {
                    row = m_grid.Rows[ recId ];
                } catch  {
                    logger.eprintf( SysLogLevel.ERR, "Update of unknown record: {0}", recId );
                    return;
                }

                foreach ( Field f in fields ) {
                    var fname = subscription.FieldSet[ f.FieldInfo.Id ].Nm;
                    try {
                        var cell = row.Cells[ m_grid.Cols[ fname ].Index ];

                        // On the latency row, the "Nm" value is read as a Stopwatch timestamp and
                        // turned into milliseconds elapsed. For example, 25000 ticks at a
                        // frequency of 10000000 give 2.5 ms. The result is written to "Pd", and
                        // "Nms" is handled the same way into "PdD".
                        if ( recordid == m_rowIdLatency && fname == "Nm" ) {
                            var sendTime = long.Parse( f.Value.ToString() );
                            double diff = Stopwatch.GetTimestamp() - sendTime;
                            diff /= Stopwatch.Frequency;
                            diff *= 1000;
                            var delayField = new Field { FieldInfo = new FieldInfo { Id = 0 }, Value = diff };
                            var cell2 = row.Cells[ m_grid.Cols[ "Pd" ].Index ];
                            // A "<NULL>" placeholder is replaced with 0.0 so that blippaCell can
                            // compare the delay as a double.
                            if(cell2.Value!=null && cell2.Value.ToString()=="<NULL>") {
                                cell2.Value = 0.0;
                            }
                            blippaCell( delayField, "Pd", cell2 );

                        } else if ( recordid == m_rowIdLatency && fname == "Nms" ) {
                            var sendTime = long.Parse( f.Value.ToString() );
                            double diff = Stopwatch.GetTimestamp() - sendTime;
                            diff /= Stopwatch.Frequency;
                            diff *= 1000;
                            var delayField = new Field { FieldInfo = new FieldInfo { Id = 0 }, Value = diff };
                            var cell2 = row.Cells[ m_grid.Cols[ "PdD" ].Index ];
                            if(cell2.Value!=null && cell2.Value.ToString()=="<NULL>") {
                                cell2.Value = 0.0;
                            }
                            blippaCell( delayField, "Pd", cell2 );
                        }

                        blippaCell( f,fname, cell );

                    } catch {
                    }
                }

            }
        }

        /// <summary>
        /// Runs on the grid's thread. It rebuilds all columns from the field set in field-set
        /// order, with column key and header both set to the field name. Colours are applied for
        /// key fields, and then for hidden fields, so the hidden colour wins on a field that is
        /// both. A column that cannot be added is reported on the console and skipped.
        /// </summary>
        private void InitTable( Subscription subscription, int numRecords) {
            iGCol col;
            lock ( m_grid ) {
                m_grid.Rows.Clear();
                m_grid.Cols.Clear();
                foreach ( FieldInfo f in subscription.FieldSet ) {
                    try {
                        col = m_grid.Cols.Add( f.Nm, f.Nm );
                        if ( Form1.MainForm.m_highlightKeyFields && f.Flags.HasFlag( FieldFlags.KeyField ) ) {
                            col.CellStyle.BackColor = KeyFieldBackColor;
                        }
                        if ( f.Flags.HasFlag( FieldFlags.Hidden ) ) {
                            col.CellStyle.BackColor = HiddenFieldBackColor;
                        }
                        if (Form1.MainForm.m_fullTimestamps) {
                            if ( ( f.Type == FieldType.DateTime05 ) || ( f.Type == FieldType.DateTime22 )  || (f.Type==FieldType.DateTime13)) {
                                // With full timestamps on, the three DateTime field types are
                                // shown in round-trip "o" format.
                                col.CellStyle.FormatString = "{0:o}";
                            }
                        }
                    } catch(Exception e ) {
                        Console.WriteLine( e.Message );
                    }
                }
                // Prepare rows for all records
                m_grid.Rows.AddRange( numRecords );
            }
            // The Row column is added after the field columns but given display order 0, so it is
            // shown first.
            col = m_grid.Cols.Add("Row", "Row" );
            col.CellStyle.BackColor = Color.LightGray;
            col.Order = 0;
            if ( m_showSystemFields ) {
                col = m_grid.Cols.Add("_Key", "_Key" );
                col.CellStyle.BackColor = SystemFieldBackColor;
                col = m_grid.Cols.Add("_RecordId", "_RecordId" );
                col.CellStyle.BackColor = SystemFieldBackColor;
            }

            // Starts the highlight timer, which first fires after 300 ms and then every 300 ms on
            // a thread-pool thread.
            m_timer = new System.Threading.Timer( timer, null, TimeSpan.FromMilliseconds( 300 ), TimeSpan.FromMilliseconds( 300 ) );
        }

        private void OnInitTable( Subscription subscription, int numRecords) {
            // Only the first table initialisation is applied. Later ones are ignored, and the flag
            // also opens OnRecordUpdate.
            if ( m_initialized ) {
                return;
            }
            m_initialized=true;
            m_grid.Invoke( new Action( () => { InitTable( subscription, numRecords); } ) );
        }

        private void OnFieldsetReceived( Subscription subscription, FieldInfo[] FieldSet ) {
            // GetKeyFields, GetFieldset, GetFieldInfo and HideSystemFields all read this field
            // set, so it must arrive before any of them is called.
            m_fieldSet = FieldSet;
            if ( m_dataLogger != null ) {
                dlog( "-- Field set ---");    
                foreach(var f in FieldSet) {
                    dlog( string.Format("{0} {1} {2} {3} {4}", f.Id,f.Nm, f.Type, f.Length, f.Flags ) );
                }
                dlog( "----------------");    
            }
        }

        private void OnError(Subscription subscription, int errorCode, string errorMessage) {
            dlog( string.Format("!! {0} {1}", errorCode, errorMessage ) );
            // During Dispose, errors are only logged. Otherwise the cursor is reset and a message
            // box shows the text, or the error code when the text is empty. Each box is shown
            // through a synchronous Invoke.
            if ( !m_disposing ) {
                if ( m_grid != null ) {
                    m_grid.Invoke( new Action( () => { m_tab.Cursor = Cursors.Arrow; } ) );
                }
                if ( errorMessage.Length == 0 ) {
                    if(m_grid!=null) m_grid.Invoke( new Action( () => { MessageBox.Show( "Error " + errorCode ); } ) );
                } else {
                    if(m_grid!=null)m_grid.Invoke( new Action( () => { MessageBox.Show( errorMessage ); } ) );
                }
            }
        }

        private void OnDisconnected() {
            dlog("Disconnected from server");
            if ( !m_disposing ) {
                if ( m_grid != null ) {
                    m_grid.Invoke( new Action( () => { m_tab.Cursor = Cursors.Arrow; } ) );
                    m_grid.Invoke( new Action( () => { MessageBox.Show( "Disconnected from server" ); } ) );
                }
                // Marks the session failed so that a later Connect with the same address and
                // credentials gets a new session.
                failSession(m_sess);
            }
        }

        /// <summary>
        /// Clears queued highlights before the rows. With no rows left, the next addRow appends
        /// from position 0.
        /// </summary>
        private void ClearTable()  {
            ResetBlipps();
            m_grid.Rows.Clear();
            m_rowPos = 0;
        }

        private void OnClearTable( Subscription subscription ) {
            dlog( "Clear table");    
            m_grid.Invoke( new Action( ClearTable ) );
        }
        #endregion

        /// <summary>
        /// Copies the grid into a new DataTable, with columns named by their key and typed by
        /// getColumnType. Null cells become DBNull, and each row is loaded and accepted in grid
        /// order.
        /// </summary>
        public virtual DataSet GetDs() {
            DataSet ds = new DataSet();
            DataTable tab = new DataTable();
            ds.Tables.Add( tab );
            lock(m_grid ) {
                foreach ( iGCol col in m_grid.Cols ) {
                    tab.Columns.Add( col.Key, getColumnType( m_grid, col ) );
                }
                tab.BeginLoadData();
                foreach ( iGRow row in m_grid.Rows ) {
                    var tmprow = new object[ m_grid.Cols.Count ];
                    for ( int i = 0; i < row.Cells.Count; i++ ) {
                        tmprow[ i ] = row.Cells[ i ].Value ?? DBNull.Value;
                    }
                    tab.LoadDataRow( tmprow, true );
                }
                tab.EndLoadData();
            }
            return ds;
        }

        /// <summary>
        /// Returns the one type shared by every cell of the column, ignoring cells that are null or
        /// of type object, and object otherwise. For example, cells 1.5, null and 2.0 give double,
        /// while 1.5 and "&lt;NULL&gt;" give object. An empty grid also gives object. A cell's
        /// ValueType is used before its runtime type.
        /// </summary>
        private Type getColumnType( iGrid grid, iGCol col ) {
            var retType = typeof( object );
            foreach ( iGRow row in grid.Rows ) {
                var celltype = row.Cells[ col.Index ].ValueType ?? ( ( row.Cells[ col.Index ].Value == null ) ?
                             typeof( object ) : row.Cells[ col.Index ].Value.GetType() );
                if ( celltype != typeof( object ) && celltype != retType ) {
                    if ( retType == typeof( object ) ) {
                        retType = celltype;
                    } else {
                        return typeof( object );
                    }
                }
            }
            return retType;

        }

        /// <summary>
        /// Each call opens a separate request client with the stored credentials and disposes it
        /// afterwards. The address is built the same way as in Connect. The xml flag chooses
        /// between the W3C format and HTML.
        /// </summary>
        public virtual string GetNewsArticle(string prl, bool xml ) {
            string address;
            if ( m_version == 1 ) {
                address = "v1:" + m_server + ":" + m_port+","+(m_compression?"c":"u");
            } else {
                address = "v2:" + m_server + ":" + m_port;
            }
            using ( var rconn = RenlefenRequestClient.Create( address, m_username, m_password ) ) {
                var rv = rconn.QueryText( prl, xml ? AcceptFormat.MeriddianW3Cv20150213 : AcceptFormat.Html );
                dlog( "--- Text ----");
                dlog(rv);
                dlog( "--------------");
                return rv;
            }
        }

        public virtual string GetNewsArticleJson(string prl) {
            // Always returns null here. The method is virtual.
            return null;
        }

        /// <summary>
        /// Runs every 300 ms. Every third tick sets m_updateSpeed to the updates received since the
        /// last sample. For example, 5200 total against 5000 earlier gives 200. Expired highlights
        /// are then cleared.
        /// </summary>
        protected void timer( object p ) {
            ++updcnt;
            if ( updcnt >= 3 ) {
                updcnt=0;
                m_updateSpeed = numUpdates - lastNumUpdates;
                lastNumUpdates = numUpdates;
            }
            resetColors();
        }

        private void resetColors() {
            lock ( m_grid ) {
                var currentTime = DateTime.Now;
                // Takes expired entries from the front in order. Exceptions are swallowed, so one
                // bad entry does not stop the rest. Restored colours come from the style of the
                // first row.
                while ( m_blippar.Count > 0 && m_blippar.Peek() is { } info && info.time < currentTime ) {
                    info = m_blippar.Dequeue();
                    try {
                        var pending = (int)info.cell.AuxValue-1;
                        info.cell.AuxValue = pending;
                        if ( pending== 0 ) {
                            info.cell.BackColor = m_grid.Rows[ 0 ].CellStyle.BackColor;
                            info.cell.ForeColor = m_grid.Rows[ 0 ].CellStyle.ForeColor;
                        }
                    } catch {

                    }
                }
            }
        }

        /// <summary>
        /// Drops every queued highlight, clears each cell's pending count and restores the row's
        /// colours on every cell except the Row column.
        /// </summary>
        public virtual void ResetBlipps() {
            lock ( m_grid ) {
                m_blippar.Clear();
                foreach ( iGRow row in m_grid.Rows ) {
                    foreach ( iGCell cell in row.Cells ) {
                        if(cell.Col.Text.ToString()!="Row") {
                            cell.AuxValue = null;
                            if ( cell.BackColor != row.CellStyle.BackColor ) {
                                cell.BackColor = row.CellStyle.BackColor;
                            }
                            if ( cell.ForeColor != row.CellStyle.ForeColor ) {
                                cell.ForeColor = row.CellStyle.ForeColor;
                            }
                        }
                    }
                }
            }
        }

        public virtual int AverageMessageSize {
            // Reads from the current client, so it needs a completed Connect and fails after
            // Dispose has set connection to null.
            get { return connection.AverageMessageSize; }
        }

        public virtual double RecordsPerUpdates {
            get {
                // The totals are static on the client class and cover all clients. Returning 0
                // when there are no updates avoids 0/0, which would give NaN.
                if ( RenlefenStreamingClient.TotalNumUpdates == 0 ) {
                    return 0;
                }
                return ( double ) RenlefenStreamingClient.TotalNumRecordUpdates / RenlefenStreamingClient.TotalNumUpdates;
            }
        }

        public int NumUpdates {
            get { return this.numUpdates; }
        }

        public long LoadTime {
            // Covers the time from the subscribe request to the end of the initial load. If the
            // load has not finished, it keeps counting.
            get { return m_sw.ElapsedMilliseconds; }
        }

        /// <summary>
        /// Turns a quote or all path into its history form. For example, "/ds/abc/quote?x=1"
        /// becomes "/hist/abc/quote", and "/ds/abc/" becomes "/hist/abc/all". Empty segments are
        /// dropped. Paths with fewer than two segments, or with any other last segment, give null.
        /// </summary>
        public string getHistPrl( string prl ) {
            string[] arr = prl.Split( "?".ToCharArray() );
            if ( arr.Length > 1 ) {
                prl = arr[ 0 ];
            }
            prl = prl.Trim();
            if ( prl.EndsWith( "/" ) ) prl += "all";
            arr = prl.Split( "/".ToCharArray() ,StringSplitOptions.RemoveEmptyEntries);
            if ( arr.Length < 2 ) {
                return null;
            }
            if ( arr[ arr.Length - 1 ] == "all" || arr[ arr.Length - 1 ] == "quote" ) {
                arr[ 0 ] = "hist";
                prl = "";
                foreach ( var seg in arr ) {
                    prl += "/";
                    prl += seg;
                }
                return prl;
            }
            return null;
        }

        public virtual System.Collections.Generic.List<string> GetKeyFields() {
            return m_fieldSet.Where( f => f.Flags.HasFlag( FieldFlags.KeyField ) ).Select( f => f.Nm).ToList();
        }

        public virtual void GetFieldset(DataTable tab) {
            foreach(FieldInfo f in m_fieldSet) {
                var row = tab.NewRow();
                row["Index"] = f.Id;
                row["Name"] = f.Nm;
                row["Type"] = f.Type;
                row["Length"] = f.Length;
                // A field with no flags shows an empty string. KeyNum is filled only for key
                // fields.
                row["Flags"] = f.Flags == FieldFlags.NoFlags ? "" : f.Flags.ToString();
                row[ "KeyNum" ] = f.Flags.HasFlag( FieldFlags.KeyField ) ? f.KeyNum.ToString() : "";
                tab.Rows.Add(row);
            }
        }

        public virtual string GetFieldInfo(string fn) {
            return m_fieldSet.Where( f => f.Nm == fn).Select( f => string.Format( "Type: {0}, Length: {1}, Flags: {2}", f.Type, f.Length, f.Flags==FieldFlags.NoFlags?"":f.Flags.ToString() ) ).FirstOrDefault();
        }

        /// <summary>
        /// Hides only the first column whose header equals the name.
        /// </summary>
        protected void hideField(string name) {
            foreach(iGCol col in m_grid.Cols) {
                if(col.Text.ToString()==name) {
                    col.Visible = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Hides the columns of fields flagged Hidden, then every column whose header starts with
        /// "_", which includes _Key and _RecordId.
        /// </summary>
        public virtual void HideSystemFields() {
            foreach ( FieldInfo f in m_fieldSet) {
                if ( f.Flags.HasFlag( FieldFlags.Hidden ) ) {
                    hideField( f.Nm );
                }
            }

            foreach ( iGCol col in m_grid.Cols ) {
                if ( ( col.Text.ToString() ).StartsWith( "_" ) ) {
                    col.Visible = false;
                }
            }
        }
        public virtual string GetServerInfo() {
            // Always returns an empty string here. The method is virtual.
            return "";
        }
    }
}
