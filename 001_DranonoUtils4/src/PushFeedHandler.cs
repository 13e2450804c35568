/*
 * Keeps a session open with a push server over HTTP GET requests and turns the binary responses
 * into .NET events for field, order book, trade and news updates. Connect stores the login
 * settings. connectToServer then posts a logon carrying a ticket and a feed request, and starts
 * receiveThread, which long-polls the server until Dispose sets the stop event. Every response
 * passes through post, which skips a fixed header and splits the rest into size-prefixed packets
 * for process. The read helpers keep m_bytesRead up to date so that post can skip any packet bytes
 * that process leaves unread. m_reconnect, m_snr, m_fields and m_prevId carry state from one
 * request to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using ThreadState = System.Threading.ThreadState;

namespace Dranono.Utils4
{
    /// <summary>
    /// Class to connect to the DranoNo Feed
    /// </summary>
    public class PushFeedHandler : IDisposable
    {
        /// <summary>
        /// Sent as the ver parameter in every request.
        /// </summary>
        private const int PUSHVERSION = 2;

        /// <summary>
        /// Sent as the size parameter of feed requests, and the upper bound that checkSize allows
        /// for a string length.
        /// </summary>
        private const int MAXPUSHSIZE = 200000;

        private Logger m_logger;

        private string m_serverUrl;

        private string m_loginService;

        /// <summary>
        /// Kept so that automatic reconnects can request a fresh ticket without calling Connect
        /// again.
        /// </summary>
        private string m_loginPassword;

        private string m_requestedPushserver;

        private string m_referer;

        /// <summary>
        /// Set before each post so that process can tell whether an OK result also carries the
        /// session number and server name, which happens only after a logon.
        /// </summary>
        private PUSHCMD m_lastCmd;

        /// <summary>
        /// Set by connectToServer on a failed post or by process on a non-OK result; receiveThread
        /// reacts by pausing and logging on again.
        /// </summary>
        private bool m_reconnect;

        /// <summary>
        /// Assigned from the logon result and sent as snr in every later request.
        /// </summary>
        private int m_snr; // Session number

        /// <summary>
        /// Server name returned by the logon result; in this class it is only logged.
        /// </summary>
        private string m_pushServer;

        /// <summary>
        /// Field number to name map built from INITFIELDS; connectToServer resets it to null on
        /// every connect.
        /// </summary>
        private Dictionary<int, string> m_fields;

        /// <summary>
        /// Time of last feed update. Used to check when we are alive
        /// </summary>
        private DateTime m_lastUpdateTime;

        /// <summary>
        /// Has data arrived once
        /// </summary>
        private bool m_canWatch;

        private bool m_debug;

        /// <summary>
        /// Thread reading feed
        /// </summary>
        private Thread m_receiveThread;

        /// <summary>
        /// Just used for debugging
        /// </summary>
        private long m_updatesReceived;

        /// <summary>
        /// Number of bytes processed so far from the feed AFTER the header
        /// </summary>
        int m_bytesRead;

        #region Delegates

        /// <summary>
        /// Handlers for all these events run on whichever thread is inside post, which is the
        /// caller of Connect during the first two requests and the receive thread after that.
        /// </summary>
        public delegate void OnFieldUpdated(string id, string fieldName, object value);

        public delegate void OnFieldUpdatedNumber(string id, int fieldNumber, object value);

        public delegate void OnOrderbookFieldUpdated(string id, bool buy, int level, string fieldName, object value);

        public delegate void OnNewsUpdated(DateTime time, string source, bool flash, string header, string signature);

        public delegate void OnTradeUpdated(string id, DateTime time, float price, float quantity, string buyer, string seller, string note);

        public delegate void OnFieldListUpdated(Dictionary<int,string> fieldlist);

        #endregion

        #region Events

        public event OnFieldUpdated FieldUpdated;
        public event OnFieldUpdatedNumber FieldUpdatedNumber;
        public event OnOrderbookFieldUpdated OrderbookFieldUpdated;
        public event OnNewsUpdated NewsUpdated;
        public event OnTradeUpdated TradeUpdated;
        public event OnFieldListUpdated FieldListUpdated;

        #endregion
        
        /// <summary>
        /// Common send buffer
        /// </summary>
        private byte[] m_cmd = new byte[MAXPUSHSIZE];

        /// <summary>
        /// For compressed data
        /// </summary>
        private string m_prevId="";

        /// <summary>
        /// Values up to 90 are sent as cmd in requests. The first byte of each response packet is
        /// read as one of these, and process handles six of those codes.
        /// </summary>
        enum PUSHCMD
        {
            PUSHCMD_NONE                 = 0,
            PUSHCMD_LOGON                = 1,
            PUSHCMD_LOGOFF               = 2,
            PUSHCMD_SUBSCRIBE            = 3,
            PUSHCMD_UNSUBSCRIBE          = 4,
            PUSHCMD_SUBSCRIBEORDERBOOK   = 5,
            PUSHCMD_SUBSCRIBEIDLIST      = 6,
            PUSHCMD_SUBSCRIBENEWSHEADERS = 7,
            PUSHCMD_SUBSCRIBETRADES      = 8,
            PUSHCMD_RELOGON              = 9,
            PUSHCMD_RESUBSCRIBE          =10,
            PUSHCMD_REQUESTCHARTPROFILE  =11,
            PUSHCMD_REQUESTCHARTHISTDATA =12,
            PUSHCMD_REQUESTCHARTINTRADAYDATA=13,
            PUSHCMD_REQUESTCHARTNEWSDATA =14,
            PUSHCMD_REQUESTCHARTINSTINFO =15,
            PUSHCMD_MULTISUBSCRIBE        =16,
            PUSHCMD_SUBSCRIBELASTWILD     =17,
            PUSHCMD_SUBSCRIBEIDLISTLASTWILD=18,

            PUSHCMD_FEED          = 90,
            PUSHCMD_DISCONNECTED  = 98,
            PUSHCMD_RESULT        = 99,
            PUSHCMD_DATAPACKETS   =100,
            PUSHCMD_INITFIELDS    =101,
            PUSHCMD_LISTDEF       =102,
            PUSHCMD_FIELDUPDATE   =103,
            PUSHCMD_PING          =104,
            PUSHCMD_COMPRESSEDDATA=105, 
            PUSHCMD_TIMESTAMP     =106,
            PUSHCMD_SECURFAILED   =107,
            PUSHCMD_NEWSHEADERUPDATE = 108,
            PUSHCMD_TRADEUPDATE      = 109,
            PUSHCMD_CHARTPROFILERESPONSE = 110,
            PUSHCMD_CHARTHISTDATARESPONSE = 111,
            PUSHCMD_CHARTINTRADAYDATARESPONSE = 112,
            PUSHCMD_CHARTNEWSDATARESPONSE = 113,
            PUSHCMD_CHARTINSTINFORESPONSE = 114,
            PUSHCMD_INTERNALJAVAPACKETS   = 120,
            PUSHCMD_INTERNALJAVAERROR     = 121
        }

        /// <summary>
        /// process separates only PUSHRES_OK; any other result byte is logged and causes a
        /// reconnect.
        /// </summary>
        enum PUSHRES
        {
            PUSHRES_OK          = 0   ,
            PUSHRES_DENIED      = 1   ,
            PUSHRES_INVALIDSESS = 3   ,
            PUSHRES_FAILED      = 4   ,
            PUSHRES_NO_ROOM     = 5   ,                // No room on push server
            PUSHRES_ERROR       = 100 ,
            PUSHRES_OUTOFSERVICE= 101
        }
        /// <summary>
        /// Type byte that precedes each field value and sets its width: a 4-byte int, float or
        /// time, an 8-byte double, or a 16-bit-length string.
        /// </summary>
        enum FIELDTYPE
        {
            FTYPE_NULL  = 0,
            FTYPE_STRING= 1,
            FTYPE_FLOAT4= 2,
            FTYPE_TIME  = 3,
            FTYPE_INT4  = 4,
            FTYPE_FLOAT8= 5
        }
        /// <summary>
        /// Manual reset, so once Dispose sets it, every later WaitOne returns true and the receive
        /// loop cannot start again.
        /// </summary>
        private ManualResetEvent m_stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Seconds without any update before the receive loop logs off and reconnects, counted only
        /// after m_canWatch is set.
        /// </summary>
        private int m_inactivityTimeout = 60;

        public PushFeedHandler(Logger logger)
        {
            m_logger = logger;
            // MinValue stands for "no update yet", and the watchdog in receiveThread skips that
            // case.
            m_lastUpdateTime = DateTime.MinValue;
        }

        ~PushFeedHandler()
        {
            // Runs Dispose from the finalizer so that the receive thread is told to stop even if
            // the owner never disposed.
            Dispose();
        }
        #region IDisposable Members

        /// <summary>
        /// Signals the receive thread and waits up to 10 seconds for it. Join returns after that
        /// time whether or not the thread has finished, and any exception is swallowed so that
        /// Dispose can be called repeatedly, including from the finalizer.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            try
            {
                m_stopEvent.Set();
                if (m_receiveThread != null)
                {
                    m_receiveThread.Join(10000);            // Plenty of time to shutdown our thread
                }
            }
            catch (Exception)
            {            
            }
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Connect to push server
        /// </summary>
        public bool Connect( string PushserverUrl, string Pushserver, string LoginService, string LoginPassword)  
        {
            if (m_debug)
            {
                m_logger.lprintf( "PUSH: connect({0},{1},{2})", PushserverUrl, Pushserver, LoginService);
            }
            // These settings are kept in fields because connectToServer reads them again on every
            // reconnect.
            m_serverUrl           =  PushserverUrl;
            m_loginService        =  LoginService;
            m_loginPassword       =  LoginPassword;
            
            m_requestedPushserver =  Pushserver;
            // The logger's Application name is sent as ref in the ticket's user data.
            m_referer             =  m_logger.Application;
            m_updatesReceived     = 0;
            // Returns false if either startup post fails. No receive thread exists yet at that
            // point, so no automatic retry follows.
            return connectToServer();
        }
        #endregion

        /// <summary>
        /// Performs the two-step startup: a logon request whose result sets m_snr, then a feed
        /// request sent with that session number. The receive thread is started only after both
        /// succeed. Called from Connect on the caller's thread and from receiveThread when
        /// reconnecting.
        /// </summary>
        private bool connectToServer()
        {
            if (m_debug)
            {
                m_logger.lprintf("PUSH: connectToServer");
            }

            // Request a ticket for the push server
            Ticket ticket        = new Ticket();
            ticket.LoginUrl      = "";
            ticket.AddLogin      = false;
            ticket.Service       = m_loginService;
            // The requested server name and the referer travel inside the ticket's user data as a
            // query-style string.
            ticket.UserData      = String.Format("server={0}&ref={1}", m_requestedPushserver, m_referer);
            ticket.Password      = m_loginPassword;
            String PushTicket    ="TICK:" + ticket.TicketUrl;
            // The ticket string is URL-encoded here, and the whole data block is encoded again
            // below, because it is nested inside the data parameter.
            PushTicket           = HttpUtility.UrlEncode(PushTicket);
            

            m_lastCmd = PUSHCMD.PUSHCMD_LOGON;
            m_reconnect = false;
            // Cleared so that a field list from an earlier session is never used; processField
            // needs INITFIELDS to arrive again before any field update.
            m_fields = null;

            // Request the push logon
            String request = String.Format("srv={0}&wait=0&comp=0&data={1}", m_requestedPushserver, HttpUtility.UrlEncode(String.Format("cmd={0}&VAL=CO${1}&VER={2}", (int)m_lastCmd, PushTicket,PUSHVERSION)));
            // The response to this post is a RESULT packet, and because m_lastCmd is LOGON,
            // process reads the session number and server name from it into m_snr and
            // m_pushServer.
            if (!post(m_serverUrl,request))
            {
                m_reconnect = true;
                if (m_debug)
                {
                    m_logger.lprintf("PUSH: connectToServer: ERROR1");
                }
                return false;
            }

            // Now issue CONNECT command (logon)
            m_lastCmd = PUSHCMD.PUSHCMD_FEED;
            // Uses the m_snr just set by the logon response; dat=0 asks for a direct reply, while
            // the receive loop sends dat=1 with wait=1.
            request = String.Format("srv={0}&wait=0&comp=0&size={1}&data={2}", m_requestedPushserver, MAXPUSHSIZE, HttpUtility.UrlEncode(String.Format("dat=0&snr={0}&cmd={1}&val=&ver={2}", m_snr, (int)m_lastCmd, PUSHVERSION)));
            if (!post(m_serverUrl, request))
            {
                m_reconnect = true;
                if (m_debug)
                {
                    m_logger.lprintf("PUSH: connectToServer: ERROR2");
                }
                return false;
            }

            // The server is now connected. We can start the thread to feed us data
            if (m_debug)
            {
                m_logger.lprintf("PUSH: connectToServer: OK");
            }

            // Starts the inactivity clock fresh so that a reconnect is not taken at once for
            // another timeout.
            m_lastUpdateTime = DateTime.Now;

            // When receiveThread itself reconnects, the current thread is already the receiver, so
            // no second thread is started.
            if (m_receiveThread != Thread.CurrentThread)
            {
                m_receiveThread = new Thread(receiveThread);
                m_receiveThread.Start();
            }
            return true;
        }

        /// <summary>
        /// Logoff from push server
        /// </summary>
        private void logoff()
        {
            // Sends the LOGOFF command for the current session; its result is ignored because the
            // caller sets m_reconnect right after it.
            if (m_debug)
            {
                m_logger.lprintf("PUSH: logoff");
            }
            String request = String.Format("srv={0}&wait=0&comp=0&size={1}&data={2}", m_requestedPushserver, MAXPUSHSIZE, HttpUtility.UrlEncode(String.Format("dat=0&snr={0}&cmd={1}&val=&ver={2}", m_snr, (int)PUSHCMD.PUSHCMD_LOGOFF, PUSHVERSION)));
            post(m_serverUrl, request);
        }

        /// <summary>
        /// Loops until the stop event is set, either reconnecting after a 10-second pause or
        /// sending one long-poll request per pass. The stop event is checked only between posts, so
        /// a poll already under way finishes before the thread sees it.
        /// </summary>
        private void receiveThread()
        {
            while (!m_stopEvent.WaitOne(0, false))
            {
                if (m_reconnect)
                {
                    // Pause 10 seconds between reconnect attempts. Setting the stop event cuts the
                    // pause short and ends the thread.
                    if (m_stopEvent.WaitOne(10000, false)) break;
                    m_logger.eprintf(SysLogLevel.SEV_WARNING, "PUSH: Reconnecting");
                    connectToServer();
                }
                else
                {
                    m_lastCmd = PUSHCMD.PUSHCMD_NONE;
                    // wait=1 with tmo=3600 asks the server to hold the request open until data
                    // arrives; every packet in the reply is dispatched by process during this
                    // post.
                    String request = String.Format("srv={0}&wait=1&comp=0&size={1}&tmo=3600&data={2}", m_requestedPushserver, MAXPUSHSIZE, HttpUtility.UrlEncode(String.Format("dat=1&snr={0}&ver={1}",m_snr,PUSHVERSION)));
                    post(m_serverUrl, request);

                    // The watchdog runs only after FEEDTIME has arrived once. For example, with
                    // the default 60 seconds, an update received 61 seconds ago leads to a logoff
                    // and a reconnect on the next pass.
                    if (m_canWatch && m_lastUpdateTime!=DateTime.MinValue)
                    {
                        if((DateTime.Now-m_lastUpdateTime).TotalSeconds > m_inactivityTimeout)
                        {
                          m_logger.eprintf(SysLogLevel.SEV_ERROR, "PUSH: Disconnecting due to feed inactivity");
                          logoff();
                          m_reconnect = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process HTTP response
        /// </summary>
        private bool post(string url, string request)
        {
            // Issues one GET for url plus request and reads the reply packet by packet until the
            // stream ends. Reaching the end of the stream is the normal way out and returns true.
            // It returns false when opening fails or when any other exception occurs while
            // reading, for example an out-of-range string length from checkSize.
            Stream s = null;
            using (WebClient wc = new WebClient())
                try
                {
                    try
                    {
                        s = wc.OpenRead(url + "?" + request);
                    }
                    catch (Exception e)
                    {
                        m_logger.eprintf(SysLogLevel.SEV_ERROR, "PUSH: {0}", e.Message);
                        return false;
                    }

                    using (BufferedStream response = new BufferedStream(s, 1000))
                    {
                        // Reset for each response; it counts every byte read through the helpers,
                        // including the header skip below.
                        m_bytesRead = 0;
                        using (BinaryReader brd = new BinaryReader(response, Encoding.Default))
                        {
                            // Strip the http header
                            readBytes(brd, 54); // Size of http header

                            while (true)
                            {
                                // Each packet is a 4-byte size followed by its body; pos marks
                                // where the body starts.
                                int packetsize = readInt32(brd);
                                int pos = m_bytesRead;
                                process(brd);

                                // Skips whatever process did not read, such as the body of an
                                // unknown command. For example, after the header and size
                                // m_bytesRead is 58; if process reads 12 bytes and packetsize is
                                // 20, then 70 < 78 and 8 bytes are skipped.
                                if (m_bytesRead < pos + packetsize)
                                {
                                    readBytes(brd, pos + packetsize - m_bytesRead);
                                }
                            }
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                    // This is fine, since this means we suceeded in reading the defined number of bytes
                    return true;
                }
                catch (Exception e)
                {
                    m_logger.eprintf(SysLogLevel.SEV_ERROR, "PUSH: {0}", e.Message);
                    return false;
                }
            return true;
        }

        private void readBytes(BinaryReader brd, int n)
        {
            // Consumes n bytes one at a time through readByte, so m_bytesRead stays in step.
            while (n-- > 0)
            {
                readByte(brd);
            }
        }

        /// <summary>
        /// Rejects lengths outside 0..MAXPUSHSIZE, so 200000 passes and 200001 or -1 throws
        /// InvalidDataException, which post turns into a false result.
        /// </summary>
        private static int checkSize(int size)
        {
            if (size < 0 || size > MAXPUSHSIZE)
            {
                throw new InvalidDataException(String.Format("Invalid string length {0} in push packet", size));
            }
            return size;
        }

        /// <summary>
        /// Reads a 4-byte length, then that many bytes decoded with the system default encoding; a
        /// 5-byte string advances m_bytesRead by 9.
        /// </summary>
        private string readString(BinaryReader brd)
        {
            int size = checkSize(brd.ReadInt32());
            m_bytesRead += size + 4;
            return Encoding.Default.GetString(brd.ReadBytes(size));
        }

        /// <summary>
        /// The 1-byte length caps this string at 255 bytes, so no checkSize call is made.
        /// </summary>
        private string readString256(BinaryReader brd)
        {
            int size = brd.ReadByte();
            m_bytesRead += size + 1;
            return Encoding.Default.GetString(brd.ReadBytes(size));
        }

        private string readString64K(BinaryReader brd)
        {
            // The length arrives as an unsigned 16-bit value, so up to 65535 bytes.
            int size = checkSize(brd.ReadUInt16());
            m_bytesRead += size + 2;
            return Encoding.Default.GetString(brd.ReadBytes(size));
        }

        /// <summary>
        /// This and the readers below add their width to m_bytesRead and then read it; BinaryReader
        /// reads these values little-endian.
        /// </summary>
        private int readInt32(BinaryReader brd)
        {
            m_bytesRead += 4;
            return brd.ReadInt32();
        }

        private short readInt16(BinaryReader brd)
        {
            m_bytesRead += 2;
            return brd.ReadInt16();
        }

        private byte readByte(BinaryReader brd)
        {
            m_bytesRead += 1;
            return brd.ReadByte();
        }

        private float readFloat(BinaryReader brd)
        {
            m_bytesRead += 4;
            return brd.ReadSingle();
        }

        private double readDouble(BinaryReader brd)
        {
            m_bytesRead += 8;
            return brd.ReadDouble();
        }

        private bool process(BinaryReader brd)
        {
            // Reads the command byte of one packet and consumes that command's body. It returns
            // false for any command not handled here, in which case post skips the rest of the
            // packet.
            PUSHCMD cmd = (PUSHCMD)readByte(brd);
            String s;
            switch (cmd)
            {
                case PUSHCMD.PUSHCMD_SECURFAILED:
                    string reason = readString(brd);
                    // Logged as an alert only; the connection state is not changed.
                    m_logger.eprintf(SysLogLevel.SEV_ALERT, "PUSH: Security failed: {0}", reason);
                    break;
                case PUSHCMD.PUSHCMD_RESULT:
                    byte result = readByte(brd);
                    if ((PUSHRES)result == PUSHRES.PUSHRES_OK)
                    {
                        // An OK result carries a session number and a server string only in reply
                        // to a logon; after other commands only the result byte is consumed.
                        if (m_lastCmd == PUSHCMD.PUSHCMD_LOGON)
                        {
                            m_snr = readInt32(brd);
                            m_pushServer = readString(brd);
                            m_logger.lprintf("PUSH: Push server logon succeeded: server={0}, session: {1}", m_pushServer, m_snr);
                        }
                    }
                    else
                    {
                        // Some error
                        m_logger.eprintf(SysLogLevel.SEV_CRITICAL, "PUSH: Server error: {0}", result);
                        // reconnect
                        m_reconnect = true;
                    }
                    break;
                case PUSHCMD.PUSHCMD_INITFIELDS:
                    // The field list arrives as one length-prefixed string and replaces m_fields.
                    initFieldList(readString(brd));
                    break;

                case PUSHCMD.PUSHCMD_FIELDUPDATE:
                    m_updatesReceived++;
                    // Every update of any kind refreshes the timestamp that the inactivity
                    // watchdog checks.
                    m_lastUpdateTime = DateTime.Now;


                    string id = readString256(brd);
                    // An empty id means "same instrument as the previous update"; m_prevId is
                    // shared between field and trade updates, so either can set it for the other.
                    if(id=="")
                    {
                        id = m_prevId;
                    }
                    m_prevId = id;

                    byte type =readByte(brd);

                    string fieldName;
                    short fnum;
                    object value = processField(brd, out fieldName, out fnum);

                    // An id containing a colon is an order book entry. For example, "ABC:B3" gives
                    // idParts ["ABC","B3"], raised as buy=true and level 3, and the FieldUpdated
                    // events are not raised for it.
                    string[] idParts = id.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (idParts.Length > 1)
                    {
                        if (OrderbookFieldUpdated != null)
                        {
                            OrderbookFieldUpdated(idParts[0], idParts[1][0] == 'B', int.Parse(idParts[1].Substring(1)), fieldName, value);
                        }
                    }
                    else
                    {
                        // FEEDTIME updates act as a heartbeat: the first one switches on the
                        // inactivity watchdog, and they are also passed to the normal field
                        // events.
                        if(id=="FEEDTIME")
                        {
                            if (m_debug)
                            {
                                m_logger.lprintf("PUSH: FEEDTIME {0}",value);
                            }
                            
                            if(!m_canWatch)
                            {
                                m_canWatch = true;
                                m_lastUpdateTime = DateTime.Now;
                                if (m_debug)
                                {
                                    m_logger.lprintf("PUSH: CanWatch=TRUE");
                                }
                            }
                        }

                        if (FieldUpdated != null)
                        {
                            FieldUpdated(id, fieldName, value);
                        }
                        if (FieldUpdatedNumber != null)
                        {
                            FieldUpdatedNumber(id, fnum, value);
                        }
                    }
                    break;

                case PUSHCMD.PUSHCMD_TRADEUPDATE:
                    m_updatesReceived++;
                    m_lastUpdateTime = DateTime.Now;

                    id = readString256(brd);
                    if (id == "")
                    {
                        id = m_prevId;
                    }
                    m_prevId = id;

                    readString256(brd);
                    readByte(brd);
                    readByte(brd);
                    readByte(brd);

                    // Each of the six values is a typed field read in order (time, price,
                    // quantity, buyer, seller, note) and cast to the delegate's parameter types.
                    // When no handler is attached, these fields are not read here, and post's
                    // packet-size skip consumes them instead.
                    if (TradeUpdated != null)
                    {
                        TradeUpdated(id
                            ,(DateTime)processField(brd, out fieldName)
                            ,(float)processField(brd,out fieldName)
                            ,(float)processField(brd,out fieldName)
                            ,(string)processField(brd,out fieldName)
                            ,(string)processField(brd,out fieldName)
                            ,(string)processField(brd,out fieldName));
                    }

                    break;
                case PUSHCMD.PUSHCMD_NEWSHEADERUPDATE:
                    m_updatesReceived++;
                    m_lastUpdateTime = DateTime.Now;

                    s = readString256(brd);
                    readByte(brd);
                    // The five fields are time, source, a flash flag sent as a 4-byte int where
                    // any nonzero value means true, header and signature. When no handler is
                    // attached they are skipped by post in the same way as trade fields.
                    if (NewsUpdated != null)
                    {
                        NewsUpdated(
                            (DateTime)processField(brd, out fieldName)
                            , (string)processField(brd, out fieldName)
                            ,((int)processField(brd,out fieldName))!=0
                            , (string)processField(brd, out fieldName)
                            , (string)processField(brd, out fieldName));
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Overload for callers that need only the value and name, not the field number.
        /// </summary>
        private object processField(BinaryReader brd, out string fieldName)
        {
            short s;
            return processField(brd, out fieldName,out s);
        }
        private object processField(BinaryReader brd, out string fieldName, out short fnum)
        {
            // Each field is a 2-byte field number, a FIELDTYPE byte and a value whose width
            // depends on the type. An unknown number is reported with the name "???".
            fnum = readInt16(brd);
            if (!m_fields.TryGetValue(fnum, out fieldName))
            {
                fieldName = "???";
            }
            FIELDTYPE ftype = (FIELDTYPE)readByte(brd);
            switch (ftype)
            {
                case FIELDTYPE.FTYPE_NULL: return DBNull.Value;
                case FIELDTYPE.FTYPE_INT4: return readInt32(brd);
                case FIELDTYPE.FTYPE_STRING: return readString64K(brd);
                case FIELDTYPE.FTYPE_FLOAT4: return readFloat(brd);
                case FIELDTYPE.FTYPE_FLOAT8: return readDouble(brd);
                case FIELDTYPE.FTYPE_TIME:
                    // Time values are whole seconds since 1970-01-01 UTC, so 86400 becomes 2
                    // January 1970 00:00 UTC with DateTimeKind.Utc.
                    DateTime value = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    value = value.AddSeconds(readInt32(brd));
                    return value;
            }
            // An unrecognised type byte returns DBNull without reading a value.
            return DBNull.Value;
        }

        /// <summary>
        /// Set up field names
        /// </summary>
        private void initFieldList(string list)
        {
            // Builds a new dictionary on every call rather than clearing the old one, so the
            // reference already given to FieldListUpdated handlers keeps the old contents.
            m_fields = new Dictionary<int, string>(1000);
            // Each non-empty line holds comma-separated parts, and only the first part is used:
            // its first four characters are the field number and the rest is the name. For
            // example, "0012Bid,x" maps 12 to "Bid".
            foreach (String s in list.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                String[] ss = s.Split(",".ToCharArray());
                int fnum = int.Parse(ss[0].Substring(0, 4));
                string fname = ss[0].Substring(4);
                m_fields[fnum] = fname;
            }

            if (FieldListUpdated != null)
            {
                FieldListUpdated(m_fields);
            }
        }

        /// <summary>
        /// When true, connection steps and FEEDTIME values are written to the logger.
        /// </summary>
        public bool Debug
        {
            get { return m_debug; }
            set { m_debug = value; }
        }

        /// <summary>
        /// Counts field, trade and news packets since the last Connect call; reconnects do not
        /// reset it.
        /// </summary>
        public long UpdatesReceived
        {
            get { return m_updatesReceived; }
        }
    }
}
