/*
 * Keeps a TCP connection to a feed server, logs on, and turns the inbound SOH-delimited messages
 * into typed events for quotes, order-book levels, trades, news and connection status. connect
 * stores the endpoint and credentials and starts a background reader thread. That thread sends the
 * logon, scans the byte stream for the length-carrying header field, builds an EfixMessage of that
 * length and hands it to process, which dispatches by message type. When the stream ends or fails,
 * the thread disconnects and retries every m_reconnectInterval seconds until the stop event is
 * set. A timer drops stale news fragments, pings once logged on, and disconnects after too long
 * without received data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dranono.Utils4
{
	public class EfixFeedHandler : IDisposable
	{
		public enum EfixStatus
		{
			Disconnected,
			Connected,
			/// <summary>
			/// Starting value of m_lastStatus, so the first Connected or Disconnected passed to
			/// changeStatus differs from it and is raised.
			/// </summary>
			Unknown
		};

		#region Delegates

		/// <summary>
		/// Raised from connect on the caller's thread with the whole field table, before the reader
		/// thread starts.
		/// </summary>
		public delegate void OnFieldListUpdated(Efix2EisField[] fieldlist);
		/// <summary>
		/// Raised once per mapped field in a quote message, with the upper-cased table name;
		/// FieldUpdatedNumber carries the wire field number for the same value.
		/// </summary>
		public delegate void OnFieldUpdated(string id, string fieldName, object value);
		public delegate void OnFieldUpdatedNumber(string id, int fieldNumber, object value);
		/// <summary>
		/// level comes from field 8, or 0 when that field is absent; buy is set from the fields
		/// present in the message (see processOrderbook).
		/// </summary>
		public delegate void OnOrderbookFieldUpdated(string id, bool buy, int level, string fieldName, object value);
		public delegate void OnTradeUpdated(string id, DateTime time, float price, float quantity, string buyer, string seller, string note);
		public delegate void OnNewsUpdated(DateTime time, string source, bool flash, string header, string signature, List<string> ids, string text);
		public delegate void OnConnectionStatusChanged(EfixStatus status);

		#endregion

		#region Events

		public event OnFieldListUpdated FieldListUpdated;
		public event OnFieldUpdated FieldUpdated;
		public event OnFieldUpdatedNumber FieldUpdatedNumber;
		public event OnTradeUpdated TradeUpdated;
		public event OnOrderbookFieldUpdated OrderbookFieldUpdated;
		public event OnNewsUpdated NewsUpdated;
		/// <summary>
		/// May be raised from the reader thread, the timer thread or Dispose, depending on which
		/// one calls disconnect or processHeartbeat.
		/// </summary>
		public event OnConnectionStatusChanged ConnectionStatusChanged;

		#endregion

		#region Private members

		private TcpClient m_tcp;
		private string m_server;
		private int m_port;
		private string m_username;
		private string m_password;
		/// <summary>
		/// Replaced on each successful connection; logon, pings and the public requests all write
		/// through it.
		/// </summary>
		private BinaryWriter m_bw;
		/// <summary>
		/// Counts bytes across all connections and is not reset on reconnect.
		/// </summary>
		private int m_bytesRead = 0;
		private Thread m_readThread;
		private CultureInfo m_culture;
		private Logger m_logger;
		/// <summary>
		/// Fires service every 15 seconds from the thread pool, independently of the reader thread.
		/// </summary>
		private Timer m_serviceTimer;
		/// <summary>
		/// Set by Dispose; the reader thread polls it at the top of each connection pass and waits
		/// on it between reconnect attempts.
		/// </summary>
		private ManualResetEvent m_stopEvent = new ManualResetEvent(false);
		/// <summary>
		/// Becomes true on the first heartbeat after logon and false on each disconnect or connect
		/// attempt; service pings only while it is true.
		/// </summary>
		private bool m_loggedon = false;
		private bool m_disposing = false;
		/// <summary>
		/// Partly received news articles keyed by signature; locked because the timer thread
		/// expires entries while the reader thread adds and removes them.
		/// </summary>
		private Dictionary<string, NewsFragment> m_fragments = new Dictionary<string,NewsFragment>();
		private int m_reconnectInterval = 30;
		/// <summary>
		/// Written by the reader thread and read by the timer thread, so both go through
		/// m_receiveTmoLock.
		/// </summary>
		private DateTime m_lastReceivedTime;
		private TimeSpan m_receiveTmo;
		private object m_receiveTmoLock = new object();
		private EfixStatus m_lastStatus = EfixStatus.Unknown;
		/// <summary>
		/// Matches a space, parenthesised digits and the end of the string, e.g. " (2)" at the end
		/// of "Results (2)".
		/// </summary>
		private Regex fragmentRegex = new Regex(" \\([0-9]+\\)\\z");
		/// <summary>
		/// Each entry gives a wire field number, a name and the type its value is parsed into.
		/// processQuote looks up the "Time" entry by its upper-cased name, so it must stay in this
		/// table.
		/// </summary>
		private Efix2EisField[] m_fieldList = new Efix2EisField[] {
			new Efix2EisField(2, "SELL", typeof(float)),
			new Efix2EisField(0, "BUY", typeof(float)),
			new Efix2EisField(3, "SELLYIELD", typeof(float)),
			new Efix2EisField(1, "BUYYIELD", typeof(float)),
			new Efix2EisField(88, "BOARDLOT", typeof(float)),
			new Efix2EisField(37, "BUYER", typeof(string)),
			new Efix2EisField(97, "CITY", typeof(string)),
			new Efix2EisField(130, "CLASSIFICATIONSECTORAFV", typeof(string)),
			new Efix2EisField(19, "GICS", typeof(string)),
			new Efix2EisField(63, "ClosingPriceSell", typeof(float)),
			new Efix2EisField(62, "ClosingPriceBuy", typeof(float)),
			new Efix2EisField(61, "ClosePrice", typeof(float)),
			new Efix2EisField(32, "ClosingPrice", typeof(float)),
			new Efix2EisField(96, "price1m", typeof(float)),
			new Efix2EisField(49, "price1w", typeof(float)),
			new Efix2EisField(57, "price1y", typeof(float)),
			new Efix2EisField(60, "price2y", typeof(float)),
			new Efix2EisField(114, "price3m", typeof(float)),
			new Efix2EisField(109, "price5y", typeof(float)),
			new Efix2EisField(113, "price6m", typeof(float)),
			new Efix2EisField(131, "price9m", typeof(float)),
			new Efix2EisField(112, "pricemtd", typeof(float)),
			new Efix2EisField(110, "priceqtd", typeof(float)),
			new Efix2EisField(111, "pricewtd", typeof(float)),
			new Efix2EisField(95, "price3112", typeof(float)),
			new Efix2EisField(23, "Country", typeof(string)),
			new Efix2EisField(25, "CouponDate", typeof(DateTime)),
			new Efix2EisField(24, "CouponRate", typeof(float)),
			new Efix2EisField(12, "high", typeof(float)),
			new Efix2EisField(30, "low", typeof(float)),
			new Efix2EisField(134, "optiontype", typeof(string)),
			new Efix2EisField(27, "dividend", typeof(float)),
			new Efix2EisField(28, "dividenddate", typeof(DateTime)),
			new Efix2EisField(65515, "id", typeof(string)),
			new Efix2EisField(84, "InstrumentSubType", typeof(float)),
			new Efix2EisField(83, "InstrumentType", typeof(float)),
			new Efix2EisField(79, "isin", typeof(string)),
			new Efix2EisField(85, "RegCurrency", typeof(string)),
			new Efix2EisField(26, "isssuedate", typeof(DateTime)),
			new Efix2EisField(108, "Language", typeof(string)),
			new Efix2EisField(10, "lastprice", typeof(float)),
			new Efix2EisField(82, "list", typeof(string)),
			new Efix2EisField(116, "LiquidityProvider", typeof(string)),
			new Efix2EisField(80, "Marketplace", typeof(float)),
			new Efix2EisField(78, "longname", typeof(string)),
			new Efix2EisField(87, "NumberOfShares", typeof(float)),
			new Efix2EisField(8, "booklevel", typeof(float)),
			new Efix2EisField(29, "ppm", typeof(float)),
			new Efix2EisField(123, "recorddate", typeof(DateTime)),
			new Efix2EisField(38, "Seller", typeof(string)),
			new Efix2EisField(117, "sharecapital", typeof(float)),
			new Efix2EisField(15, "strikedate", typeof(DateTime)),
			new Efix2EisField(14, "strike", typeof(float)),
			new Efix2EisField(102, "SubscriptionPrice", typeof(float)),
			new Efix2EisField(77, "shortname", typeof(string)),
			new Efix2EisField(51, "amount", typeof(float)),
			new Efix2EisField(50, "volume", typeof(float)),
			new Efix2EisField(20, "openin", typeof(float)),
			new Efix2EisField(86, "TradeCurrency", typeof(string)),
			new Efix2EisField(60000, "Time", typeof(DateTime)),
		};

		/// <summary>
		/// Indexed directly by wire field number; slots without a table entry stay null and
		/// processQuote skips those fields.
		/// </summary>
		private Efix2EisField[] m_fields = new Efix2EisField[65536];
		private Dictionary<string, Efix2EisField> m_fieldsByName = new Dictionary<string, Efix2EisField>(10000);
		#endregion

		#region Constructor

		public EfixFeedHandler(Logger logger)
		{
			m_logger = logger;
			// Swedish culture with no group separator and '.' as the decimal point, so "1234.5"
			// parses as 1234.5; the same culture is used for dates and integers.
			m_culture = CultureInfo.CreateSpecificCulture("sv-SE");
			m_culture.NumberFormat.NumberGroupSeparator = "";
			m_culture.NumberFormat.NumberDecimalSeparator = ".";
			foreach(Efix2EisField f in m_fieldList)
			{
				// Names are upper-cased before both indexes are filled, so subscribers see e.g.
				// "LASTPRICE"; a later entry with the same number or name would replace an earlier
				// one.
				f.Name = f.Name.ToUpper();
				m_fields[f.Number] = f;
				m_fieldsByName[f.Name] = f;
			}
			// Starts the receive clock at construction, so the first timeout check measures from
			// here.
			touchLastReceive();
			m_receiveTmo = new TimeSpan(0, 0, 30);
			// First tick after 15 seconds, then every 15 seconds, even before connect is called.
			m_serviceTimer = new Timer(service, null, 15000, 15000);
		}

		#endregion

		#region Destructor

		~EfixFeedHandler()
		{
			Dispose();
		}

		#endregion
		public long UpdatesReceived { get { return m_updatesReceived; } }
		#region Dispose
		/// <summary>
		/// m_disposing is set first so the reader thread returns quietly when closing the socket
		/// breaks its read. The stop event is set before disconnect so a thread waiting to
		/// reconnect exits instead of opening a new socket. Join waits at most 5 seconds.
		/// </summary>
		public void Dispose()
		{
			m_disposing = true;
			GC.SuppressFinalize(this);
			m_serviceTimer.Dispose();
			m_stopEvent.Set();
			disconnect();
			if (m_readThread != null)
			{
				m_readThread.Join(5000);
			}
		}
		#endregion

		#region touchLastReceive
		/// <summary>
		/// Called at the start of each connection pass and after every successfully processed
		/// message.
		/// </summary>
		private void touchLastReceive()
		{
			lock (m_receiveTmoLock)
			{
				m_lastReceivedTime = DateTime.Now;
			}
		}
		#endregion
		#region CheckReceiveTmo
		/// <summary>
		/// True when more than m_receiveTmo (30 s) has passed since the last touchLastReceive.
		/// </summary>
		private bool CheckReceiveTmo()
		{
			lock (m_receiveTmoLock)
			{
				return (DateTime.Now - m_lastReceivedTime) > m_receiveTmo;
			}
		}
		#endregion

		#region service
		private void service(object p)
		{
			lock (m_fragments)
			{
				try
				{
					// Keys are collected first and removed afterwards, because removing from the
					// dictionary while enumerating its Values throws.
					List<string> removeItems = null;
					foreach (NewsFragment f in m_fragments.Values)
					{
						// Age counts from timeAdded, set when the first fragment arrived, so an
						// article must complete within 60 seconds of its first part.
						if ((DateTime.Now - f.timeAdded).TotalSeconds > 60)
						{
							if (removeItems == null)
								removeItems = new List<string>();
							removeItems.Add(f.signature);
							m_logger.dprintf("!! Unfinished fragmented news article dropped: {0} {1}", f.source, f.header);
						}
					}
					if (removeItems != null)
					{
						foreach (string key in removeItems)
							m_fragments.Remove(key);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Exception in service: {0}", e.Message);
					Console.WriteLine(e.StackTrace);
				}
			}
			if (m_loggedon)
			{
				EfixMessage message = new EfixMessage(1);
				message.add(65519, "PING");
				try
				{
					message.send(m_bw);
				}
				catch (Exception e)
				{
					m_logger.eprintf(SysLogLevel.SEV_ERROR, "Error sending ping - disconnecting: {0}", e.Message);
					disconnect();
				}
			}
			// Example: last message at second 0 and ticks at 10, 25 and 40; at 40 the gap is 40 s
			// > 30 s, so the socket is closed and the reader thread's read fails and starts
			// reconnecting.
			if (CheckReceiveTmo())
				disconnect();

		}
		#endregion

		#region disconnect

		/// <summary>
		/// Called from the reader thread, the timer and Dispose; errors from Close and from status
		/// handlers are swallowed so callers continue. Because changeStatus filters repeats,
		/// several disconnects in a row raise Disconnected once.
		/// </summary>
		void disconnect()
		{
			if (m_tcp != null)
			{
				try
				{
					m_tcp.Close();
				}
				catch (Exception)
				{
				}
			}
			m_loggedon = false;
			try
			{
				changeStatus(EfixStatus.Disconnected);
			}
			catch (Exception) { }
		}

		#endregion
		#region changeStatus
		/// <summary>
		/// A throwing handler does not stop m_lastStatus from being updated.
		/// </summary>
		private void changeStatus(EfixStatus status)
		{
			if (status != m_lastStatus)
			{
				try
				{
					if (ConnectionStatusChanged != null)
						ConnectionStatusChanged(status);
				}
				catch (Exception) { }
				m_lastStatus = status;
			}
		}
		#endregion
		#region connect

		/// <summary>
		/// Endpoint and credentials are kept for the reader thread's reconnect attempts.
		/// </summary>
		public void connect(string server, int port, string username, string password)
		{
			m_server = server;
			m_port = port;
			m_username = username;
			m_password = password;
			m_tcp = new TcpClient();
			try
			{
				m_loggedon = false;
				m_tcp.Connect(m_server, m_port);
				m_logger.lprintf("Connected to {0}:{1}", m_server, m_port);
			}
			catch (Exception e)
			{
				// The reader thread still starts: its first read fails and it reconnects.
				m_logger.eprintf(SysLogLevel.SEV_ERROR, "Connection to {0}:{1} failed: {2}", m_server, m_port, e.Message);
			}
			if (FieldListUpdated != null)
				FieldListUpdated(m_fieldList);
			// m_bw is only replaced when the connect succeeded; otherwise it keeps its previous
			// value until the reader thread reconnects.
			if (m_tcp.Connected)
				m_bw = new BinaryWriter(m_tcp.GetStream(), Encoding.UTF8);

			m_readThread = new Thread(new ThreadStart(readerThread));
			m_readThread.IsBackground = true;
			// Reset on each connect call, not on reconnects made by the reader thread.
			m_updatesReceived = 0;
			m_readThread.Start();
		}

		#endregion

		#region readerThread

		private const char SOH = '\x01';
		private long m_updatesReceived = 0;
		/// <summary>
		/// Each pass of the outer loop serves one connection: logon, read until the stream ends or
		/// throws, then disconnect and retry until a new connection succeeds.
		/// </summary>
		private void readerThread()
		{

			try
			{
				for (; ; )
				{
					if (m_stopEvent.WaitOne(0, true))
						return;
					try
					{
						// Restarts the receive clock so a fresh connection gets the full timeout
						// before its first message.
						touchLastReceive();
						using (BufferedStream stream = new BufferedStream(m_tcp.GetStream(), 2000))
						{
							Int32 b;
							int expectedLen = 0;
							int idx = 0;
							// Holds one field's bytes until the next SOH; a run of more than 100
							// bytes without SOH throws IndexOutOfRangeException, which ends this
							// connection.
							char[] valueBuffer = new char[100];
							// Send logon request
							EfixMessage logon = new EfixMessage(2);
							logon.add(65517, m_username);
							logon.add(65518, m_password);
							logon.add(65534, "0");
							logon.add(65535, "0");
							logon.send(m_bw);

							// Read inbound messages
							while ((b = stream.ReadByte()) != -1)
							{
								m_bytesRead++;
                                if (b == SOH)
								{
									// Start of field
									EfixField field = new EfixField(valueBuffer, idx);
									// Fields other than the header are discarded here. The
									// header's value is the message length, and EfixMessage reads
									// that many bytes from the same buffered stream, so scanning
									// resumes after the message.
									if (field.FieldType == 65520) // Eheader
									{
										// Expected length field
										expectedLen = int.Parse(field.Value, m_culture);
										process(new EfixMessage(stream, expectedLen));
									}
									idx = 0;
								}
								else
								{
									// Each byte becomes one char, so the bytes of the header field
									// are not decoded as UTF-8.
									valueBuffer[idx++] = (char)b;
								}
							}

						}
					}
					catch (Exception e)
					{
						if (m_disposing) return;
						m_logger.eprintf(SysLogLevel.SEV_ERROR, e.Message);
					}

					// Disconnected - try re-connecting
					disconnect();
					bool succ = false;
					while (!succ)
					{
						// Waits 30 seconds (30 × 1000 ms) on the stop event, so Dispose during the
						// wait ends the thread at once.
						if (m_stopEvent.WaitOne(m_reconnectInterval * 1000, true))
							return;
						m_tcp = new TcpClient();
						try
						{
							m_loggedon = false;
							m_tcp.Connect(m_server, m_port);
							m_logger.lprintf("Connected to {0}:{1}", m_server, m_port);
							succ = true;
							m_bw = new BinaryWriter(m_tcp.GetStream(), Encoding.UTF8);
						}
						catch (Exception e)
						{
							m_logger.eprintf(SysLogLevel.SEV_ERROR, "Connection to {0}:{1} failed: {2}", m_server, m_port, e.Message);
							// A failed client is closed and a new TcpClient is created on the next
							// attempt.
							m_tcp.Close();
						}
					}

				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception in readerThread: {0}", e.Message);
				Console.WriteLine(e.StackTrace);
			}
		}

		#endregion

		#region process

		/// <summary>
		/// Unknown message types are ignored but still counted and still refresh the receive time.
		/// An exception in a handler is logged and skips touchLastReceive for that message.
		/// </summary>
		private void process(EfixMessage m)
		{
			try
			{
				m_updatesReceived++;
				switch (m.MessageType)
				{
					case 4:
						processOrderbook(m);
						break;
					case 5:
						processTrade(m);
						break;
					case 7:
					case 8:
						processQuote(m);
						break;
					case 9:
						processNews(m);
						break;

					case 3:
						processLogout(m);
						break;
					case 0:
						processHeartbeat();
						break;
				}
				touchLastReceive();
			}
			catch (Exception e)
			{
				m_logger.eprintf(SysLogLevel.SEV_ERROR, e.Message);
				m_logger.lprintf(SysLogLevel.SEV_ERROR, e.StackTrace);
			}
		}
		#endregion

		#region processHeartbeat
		/// <summary>
		/// The first heartbeat after logon marks the session as logged on and raises Connected;
		/// pings start from the next timer tick.
		/// </summary>
		private void processHeartbeat()
		{
			if (!m_loggedon)
			{
				changeStatus(EfixStatus.Connected);
				m_loggedon = true;
			}
		}
		#endregion
		#region processLogout
		/// <summary>
		/// The last field 65533 in the message supplies the reason. Closing the socket ends the
		/// read loop, and the reader thread reconnects after the interval.
		/// </summary>
		private void processLogout(EfixMessage m)
		{
			string s = "";
			foreach (EfixField f in m)
			{
				if (f.FieldType == 65533)
				{
					s = f.Value;
				}
			}
			m_logger.eprintf(SysLogLevel.SEV_ERROR, "Logout: {0}", s);
			disconnect();
		}
		#endregion

		#region processQuote

		/// <summary>
		/// Two passes: the first finds the id wherever it sits in the message (the last one wins),
		/// and the second raises events for each mapped field.
		/// </summary>
		private void processQuote(EfixMessage m)
		{
			string id = null;
			int fieldNumber = -1;

			foreach (EfixField f in m)
			{
				if (f.FieldType == 65515)
				{
					id = f.Value;
				}
			}

			if (id != null)
			{
				foreach (EfixField f in m)
				{
					if (f.FieldType != 65515)
					{
						fieldNumber = f.FieldType;
						Efix2EisField field = m_fields[fieldNumber];
						if (field != null)
						{
							object value;
							try
							{
								if (field.Type == typeof(string))
								{
									value = f.Value;
								}
								else if (field.Type == typeof(float))
								{
									value = float.Parse(f.Value, m_culture);
								}
								else if (field.Type == typeof(double))
								{
									value = double.Parse(f.Value, m_culture);
								}
								else if (field.Type == typeof(int))
								{
									value = int.Parse(f.Value, m_culture);
								}
								else if (field.Type == typeof(DateTime))
								{
									value = parseEfixTime(f.Value);
								}
								else
								{
									value = f.Value;
								}
							}
							catch (Exception)
							{
								// A value that fails to parse is passed on as the raw string, so a
								// subscriber can receive a string for a float field.
								value = f.Value;
							}
							if (FieldUpdated != null)
							{
								FieldUpdated(id, field.Name, value);
							}
							if (FieldUpdatedNumber != null)
							{
								FieldUpdatedNumber(id, fieldNumber, value);
							}
						}
					}
				}
				// After the fields, TIME is raised with the local receive time, using the table
				// number of the "Time" entry.
				if (FieldUpdated != null)
				{
					FieldUpdated(id, "TIME", DateTime.Now);
				}
				if (FieldUpdatedNumber != null)
				{
					FieldUpdatedNumber(id, m_fieldsByName["TIME"].Number, DateTime.Now);
				}
			}
		}
		#endregion

		#region processOrderbook

		/// <summary>
		/// The first pass collects the id, the level from field 8 and the side: buy when field 0 or
		/// 4 is present, otherwise sell. Example: 65515="X", 8="2", 0="10.5", 4="300" gives buy
		/// level 2, PRICE 10.5, QUANTITY 300, then TIME. A parse error aborts the rest of the
		/// message inside process.
		/// </summary>
		private void processOrderbook(EfixMessage m)
		{
			string id = null;
			bool buy = false;
			int level = 0;
			foreach (EfixField f in m)
			{
				if (f.FieldType == 65515)
				{
					id = f.Value;
				}
				else if (f.FieldType == 8)
				{
					level = int.Parse(f.Value, m_culture);
				}
				else if (f.FieldType == 0 || f.FieldType == 4)
				{
					// bid
					buy = true;
				}
			}
			if (id != null)
			{
				foreach (EfixField f in m)
				{
					string fieldName = "";
					object fieldValue = null;
					switch (f.FieldType)
					{
						case 2:
							fieldValue = float.Parse(f.Value, m_culture);
							fieldName = "PRICE";
							break;
						case 5:
							fieldValue = float.Parse(f.Value, m_culture);
							fieldName = "QUANTITY";
							break;
						case 0:
							fieldValue = float.Parse(f.Value, m_culture);
							fieldName = "PRICE";
							break;
						case 4:
							fieldValue = float.Parse(f.Value, m_culture);
							fieldName = "QUANTITY";
							break;
					}
					if (OrderbookFieldUpdated != null && fieldName != "" && fieldValue != null)
					{
						OrderbookFieldUpdated(id, buy, level, fieldName, fieldValue);
					}
				}
				if (OrderbookFieldUpdated != null)
				{
					OrderbookFieldUpdated(id, buy, level, "TIME", DateTime.Now);
				}
			}
		}

		#endregion

		#region processNews
		private void processNews(EfixMessage m)
		{
			string headline = "";
			DateTime newstimestamp = DateTime.Now;
			DateTime dt = DateTime.Now;
			string source = "";
			string text = "";
			string md5sum = "";
			List<string> ids = null;
			// Stays true unless field 65536 is present with a value other than "Y", so a message
			// without that field counts as the last fragment.
			bool lastFragment = true;
			int fragno;

			// Parse the news message fields
			foreach (EfixField f in m)
			{
				switch (f.FieldType)
				{
					case 65530:
						newstimestamp = parseEfixTime(f.Value);
						break;
					case 65522:
						dt = parseEfixTime(f.Value);
						break;
					case 65531:
						headline = f.Value;
						break;
					case 65528:
						source = f.Value;
						break;
					case 65533:
						text = f.Value;
						break;
					case 65529:
						md5sum = f.Value;
						break;
					case 65515:
						if (ids == null)
							ids = new List<string>();
						ids.Add(f.Value);
						break;
					case 65536:
						if (f.Value != "Y")
							lastFragment = false;
						break;
					case 65532:
						break; // Fragment sequence
					case 65534:
						break; // Version
					case 65535:
						break; // Last feed sequence
				}
			}

			if (md5sum != "")
			{
				// Builds the signature from source, stamp date and the number in 8-wide hex with
				// spaces turned into zeros, e.g. 255 gives "000000FF" after the date. A
				// non-numeric value throws and the article is dropped in process.
				md5sum = string.Format("{0}{1}{2,8:X}", source, newstimestamp.ToString("yyyyMMdd"), int.Parse(md5sum, m_culture)).Replace(" ", "0");
			}

			// Date from the timestamp field and time of day from field 65522, both after
			// conversion to local time.
			dt = new DateTime(newstimestamp.Year, newstimestamp.Month, newstimestamp.Day, dt.Hour, dt.Minute, dt.Second);

			// If (nnn) is in header, it's a fragment
			fragno = findFragmentNumber(ref headline);
			if (fragno == -1)
			{
				// No fragment - pass directly
				if (NewsUpdated != null)
				{
					NewsUpdated(dt, source, headline.StartsWith("*"), headline, md5sum, ids, text);
				}
			}
			else
			{
				// Has fragment number
				if ((fragno > 1) && (!hasFragments(md5sum)))
				{
					// Has been processed previously, don't store this as fragment
					DoNewsUpdated(dt, source, headline.StartsWith("*"), headline, md5sum, ids, text);
				}
				else
				{
					// A first fragment that is also marked last is stored and then emitted at once
					// below.
					addFragment(md5sum, fragno, dt, source, headline, text, ids);
					if (lastFragment)
					{
						// If fragment-end - send
						if (getFragmentedNews(md5sum, out dt, out source, out headline, out text, out ids))
						{
							DoNewsUpdated(dt, source, headline.StartsWith("*"), headline, md5sum, ids, text);
						}
					}
				}
			}
		}
		#endregion

		#region DoNewsUpdated
		/// <summary>
		/// The flash argument is not used; the flag is recomputed from header. When signature is
		/// empty, it is built from source, the seconds since a month/day origin modulo 65536 in
		/// 4-wide hex, and the MD5 of header plus text. Example: month 1, day 1, 00:00:10 gives
		/// (32×1440)×60+10 = 2764810, modulo 65536 = 12298 = "300A".
		/// </summary>
		private void DoNewsUpdated(DateTime time, string source, bool flash, string header, string signature, List<string> ids, string text)
		{
			if (NewsUpdated != null)
			{
				if (signature == "")
				{
					string full = header + text;
					signature = source + string.Format("{0,4:X}", (((time.Month * 31 + time.Day) * 24 * 60 + time.Hour * 60 + time.Minute) * 60+time.Second) % 65536) + calcMd5(full);
				}
				NewsUpdated(time, source, header.StartsWith("*"), header, signature, ids, text);
			}
		}
		#endregion
		#region calcMd5
		private string calcMd5(string s)
		{
			// Uses Encoding.Default, so the hash of non-ASCII text depends on the platform's
			// default encoding; the result is 32 lowercase hex characters.
			byte[] arrHash = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(s));
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < arrHash.Length; i++)
			{
				sb.Append(arrHash[i].ToString("x2"));
			}
			return sb.ToString();
		}
		#endregion
		#region hasFragments
		private bool hasFragments(string signature)
		{
			lock (m_fragments)
			{
				NewsFragment frag;
				return (m_fragments.TryGetValue(signature, out frag));
			}
		}
		#endregion
		#region addFragment
		/// <summary>
		/// The first fragment creates the entry and fixes its time, header, source and ids; later
		/// fragments only append text. Example: after fragment 1, receiving 3 logs the gap, appends
		/// the error marker line and then the text of 3, and records 3 as the last fragment.
		/// </summary>
		private void addFragment(string signature, int fragno, DateTime time, string source, string header, string text, List<string> ids)
		{
			lock (m_fragments)
			{
				NewsFragment frag;
				if (!m_fragments.TryGetValue(signature, out frag))
				{
					// No key exists for signature
					frag = new NewsFragment();
					frag.signature = signature;
					frag.time = time;
					frag.header = header;
					frag.source = source;
					frag.text = "";
					frag.ids = ids;
					frag.timeAdded = DateTime.Now;
					frag.lastFragment = 0;
					m_fragments[signature] = frag;
				}
				if (frag.lastFragment + 1 != fragno)
				{
					m_logger.dprintf("!! Unexpected news fragment received: {0}/{1} {2} {3}", fragno, frag.lastFragment, frag.source, frag.header);
					frag.text += "------- Fragmentation error -------\r\n";
				}
				frag.lastFragment = fragno;
				frag.text += text;
			}
		}
		#endregion

		#region getFragmentedNews
		/// <summary>
		/// A found article is removed from the table, so each assembled article is returned once.
		/// </summary>
		private bool getFragmentedNews(string signature, out DateTime time, out string source, out string header, out string text, out List<string> ids)
		{
			lock (m_fragments)
			{
				NewsFragment frag;
				if (m_fragments.TryGetValue(signature, out frag))
				{
					time = frag.time;
					source = frag.source;
					header = frag.header;
					text = frag.text;
					ids = frag.ids;
					m_fragments.Remove(signature);
					return true;
				}
				time = DateTime.Now;
				source = null;
				header = null;
				text = null;
				ids = null;
				return false;
			}
		}

		#endregion
		#region NewsFragment
		/// <summary>
		/// lastFragment is the highest number appended so far; timeAdded drives the 60-second
		/// expiry in service.
		/// </summary>
		private class NewsFragment
		{
			public DateTime timeAdded;
			public string signature;
			public DateTime time;
			public string source;
			public string header;
			public string text;
			public List<string> ids;
			public int lastFragment;
		}
		#endregion
		#region findFragmentNumber
		private int findFragmentNumber(ref string header)
		{
			Match m = fragmentRegex.Match(header);
			int res;
			// Example: "Q3 (12)" matches " (12)", which becomes "12" and parses to 12.
			if (m.Success && int.TryParse(m.Value.Replace("(","").Replace(")","").Trim(), out res))
			{
				header = header.Substring(0, header.Length - m.Value.Length).Trim();
				return res;
			}
			return -1;
		}
		#endregion

		#region processTrade

		/// <summary>
		/// Fields missing from the message keep their defaults (local now, 0, empty strings); a
		/// repeated field uses its last value, and no event is raised without an id.
		/// </summary>
		private void processTrade(EfixMessage m)
		{
			string id = null;
			DateTime tradeTime = DateTime.Now;
			float price = 0;
			float quantity = 0;
			string buyer = "";
			string seller = "";
			string note = "";

			foreach (EfixField f in m)
			{
				switch (f.FieldType)
				{
					case 65515:
						id = f.Value;
						break;
					case 40:
						tradeTime = parseEfixTime(f.Value);
						break;
					case 34:
						price = float.Parse(f.Value, m_culture);
						break;
					case 36:
						quantity = float.Parse(f.Value, m_culture);
						break;
					case 37:
						buyer = f.Value;
						break;
					case 38:
						seller = f.Value;
						break;
					case 41:
						note = f.Value;
						break;
				}
			}
			if (id != null && TradeUpdated != null)
			{
				TradeUpdated(id, tradeTime, price, quantity, buyer, seller, note);
			}
		}
		#endregion
		#region parseEfixTime
		DateTime parseEfixTime(string s)
		{
			// The text is read as UTC in the Swedish culture and converted to local time;
			// unparsable text throws FormatException.
			return DateTime.Parse(s, m_culture, DateTimeStyles.AssumeUniversal).ToLocalTime();

		}
		#endregion

		#region Public requests
		/// <summary>
		/// The start time is sent as separate UTC date and time fields, in the same pair that
		/// processNews reads back. Like the other requests, it writes to m_bw on the caller's
		/// thread.
		/// </summary>
		public void requestNews(DateTime startTime)
		{
			EfixMessage message = new EfixMessage(14);
			message.add(65530, startTime.ToUniversalTime().ToString("yyyy-MM-dd"));
			message.add(65522, startTime.ToUniversalTime().ToString("HH:mm:ss"));

			message.send(m_bw);
		}
		/// <summary>
		/// The following requests each send one field, 65525, holding the id; only the message type
		/// differs.
		/// </summary>
		public void requestQuotes(string id)
		{
			EfixMessage message = new EfixMessage(12);
			message.add(65525, id);

			message.send(m_bw);
		}
        public void requestSymbols(string id)
        {
            EfixMessage message = new EfixMessage(13);
            message.add(65525, id);
            message.send(m_bw);
        }
        public void requestOrderbook(string id)
        {
            EfixMessage message = new EfixMessage(10);
            message.add(65525, id);
            message.send(m_bw);
        }
		#endregion
	}
}
