/*
 * Implements a TCP streaming client for a framed binary protocol. connect opens the socket,
 * directly or through a proxy, and starts a background read thread and a one-second service timer.
 * It then sends a hello and a blocking login. The read thread passes raw bytes to analyze, a
 * byte-at-a-time state machine that rebuilds frames; fragmented messages are gathered per message
 * id before process_packet dispatches them by server command. Get, Subscribe and Unsubscribe send
 * through executeCommand, which blocks on m_requestEvent until a response handler completes
 * m_response or the inactivity timeout passes. Losing the connection closes the client and can
 * schedule a reconnect to the next server in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Six.Renlefen.Client1
{
	public class RenlefenStreamingClientV2: RenlefenStreamingClient
	{
		#region Private data

		private const int PROTVER_V2 = 1;
		/// <summary>
		/// Written as the second field of the login request, right after the message id.
		/// </summary>
		private const int PROTVER_APP_V2 = 1;

		/// <summary>
		/// Partial payloads of fragmented incoming messages, keyed by the 7-bit message id; an
		/// entry is created by the first fragment and removed once the EOM fragment has been
		/// dispatched.
		/// </summary>
		private readonly Dictionary<int, Buffer> m_dataBuffers = new Dictionary<int, Buffer>();
		/// <summary>
		/// Raw socket reads land here, up to 4096 bytes at a time, before analyze walks them byte
		/// by byte.
		/// </summary>
		private readonly byte[] m_receiveBuffer = new byte[4096];
		/// <summary>
		/// Holds the length bytes of the current frame and then its payload; frames whose declared
		/// length exceeds this array's size are rejected as protocol errors.
		/// </summary>
		private readonly byte[] m_parseBuffer = new byte[4096];
		/// <summary>
		/// Reused for every dispatched packet: Init repoints it at the new payload, so a handler's
		/// view of it is replaced by the next packet.
		/// </summary>
		private readonly EncodingBuffer m_encBuf = new EncodingBuffer();
		/// <summary>
		/// Hands out ids that match requests, responses and subscriptions; one-shot requests
		/// release theirs once their wait ends.
		/// </summary>
		private readonly EncodingId m_messageIds = new EncodingId();
		/// <summary>
		/// Counts timer periods in which data arrived; every 60th such period triggers service.
		/// </summary>
		private int m_serviceCounter;

		/// <summary>
		/// Parser state below persists across read calls, because a frame can be split over several
		/// socket reads.
		/// </summary>
		private transport_state m_state;
		private byte m_flags;
		/// <summary>
		/// Payload bytes still expected for the current frame; counts down to zero in tstate_data.
		/// </summary>
		private int m_len;
		/// <summary>
		/// Number of length bytes in the header, 1 or 2, chosen by bit 0x20 of the flags byte.
		/// </summary>
		private int m_lenBytes;
		private int m_hpos;
		private int m_rpos;
		private server_command m_message_type;
		/// <summary>
		/// Id from the message-id byte of a fragmented frame, used as the key into m_dataBuffers.
		/// </summary>
		private int m_msg_id;
		/// <summary>
		/// Base offset set by a reset packet and added to timestamp fields of later updates.
		/// </summary>
		private long m_reference_time;
		#endregion

		internal RenlefenStreamingClientV2()
		{
			Version = 2;
		}

		#region Public API

		public override event OnInitTableHandler OnInitTable;
		public override event OnTableFilledHandler OnTableFilled;
		public override event OnRecordUpdateHandler OnRecordUpdate;
		public override event OnClearTableHandler OnClearTable;
		public override event OnErrorHandler OnError;
		public override event OnConnectingHandler OnConnecting;
		public override event OnConnectedHandler OnConnected;
		public override event OnDisconnectedHandler OnDisconnected;
		public override event OnFieldsetReceivedHandler OnFieldsetReceived;
		public override event OnTextHandler OnText;
		public override event OnTimingInfoHandler OnTimingInfo;

		/// <summary>
		/// The reconnect timer is disposed before Close so that no reconnect attempt is left
		/// scheduled on this client.
		/// </summary>
		public override void Dispose()
		{
			if (m_reconnectTimer != null)
				m_reconnectTimer.Dispose();

			Close();
		}

		/// <summary>
		/// m_closing is set first so that the read thread and the service timer treat the
		/// exceptions caused by closing the socket as deliberate and do not start another
		/// disconnect. The read thread is not aborted when Close runs on it, which happens when
		/// readThread itself calls disconnected. Exceptions thrown by an OnDisconnected handler are
		/// swallowed so the socket is still closed.
		/// </summary>
		internal override void Close()
		{
			m_closing = true;

			if (m_serviceTimer != null)
				m_serviceTimer.Dispose();
			m_serviceTimer = null;

			if (m_client != null)
			{
				try
				{
					if (OnDisconnected != null)
						OnDisconnected();
				}
				catch { }

				m_client.Close();

				if (m_readThread != null && m_readThread != Thread.CurrentThread)
				{
					try
					{
						m_readThread.Abort();
					} catch { }

					m_readThread = null;
				}

				if (m_aggregateThread != null)
				{
					try
					{
						m_aggregateThread.Abort();
					} catch { }

					m_aggregateThread = null;
				}
			}
		}

		/// <summary>
		/// Connects to the current entry of m_servers, or to m_proxy followed by a proxyConnect
		/// tunnel to that server. A connect failure clears m_client and rethrows; reconnect catches
		/// this and schedules a further attempt. The read thread starts before login so that the
		/// login response can arrive while executeCommand blocks.
		/// </summary>
		internal override void connect()
		{
			m_avgMessageSizeTotal = m_avgMessageSizeCount = 0;

			if (OnConnecting != null)
				OnConnecting(m_servers[m_server]);

			m_client = new TcpClient();

			try
			{
				if (m_proxy == null)
					m_client.Connect(m_servers[m_server].Address, m_servers[m_server].Port);
				else
					m_client.Connect(m_proxy.Address, m_proxy.Port);

				if (m_proxy != null)
					proxyConnect(m_proxy, m_servers[m_server].Address,
					             m_servers[m_server].Port, m_client);
			}
			catch (Exception)
			{
				m_client = null;
				throw;
			}

			// Receive buffer of 1 MiB at the socket level; application reads still go through the
			// 4096-byte m_receiveBuffer.
			m_client.ReceiveBufferSize = 1048576;
			m_readStream = m_client.GetStream();
			m_writeStream = m_client.GetStream();
			m_closing = false;

			// Every new connection starts the parser at a frame header and with an empty field-set
			// cache.
			m_state = transport_state.tstate_header;
			m_fieldSets = new Dictionary<string, FieldInfo[]>();

			// Clearing the traffic counter and restarting the stopwatch begins the inactivity
			// timeout afresh for this connection.
			Interlocked.Exchange(ref m_tmoCount, 0);
			m_timeout.Reset();
			m_timeout.Start();

			m_readThread = new Thread(readThread) {IsBackground = true, Name = "readThread"};
			m_readThread.Start();

			if (m_serviceTimer == null)
				m_serviceTimer = new Timer(serviceTimer, null, 1000, 1000);

			m_processReply = false; // Do not process replies on login reply
			var msg_id = m_messageIds.GetId();
			// The login request gets its own registered subscription so that
			// process_login_response can find it by msg_id.
			var subscr = new Subscription(this, msg_id, null, null, default(AcceptFormat), 0);

			lock (m_subscriptions)
			{
				m_subscriptions[msg_id] = subscr;
			}

			EncodingBuffer buf;
			// Fixed, space-padded identifier sent as the hello payload in the platform default
			// encoding.
			string server_id = "SIXPV2001                              ";

			// Client hello
			buf = new EncodingBuffer(1000);
			buf.Add(System.Text.Encoding.Default.GetBytes(server_id));
			// The hello is written without waiting for a reply; only the login below goes through
			// the blocking executeCommand.
			buf.CreateHeader((byte) protocol_flag.SINGLE,
			                 (int) client_command.client_command_hello, -1);
			sendBuffer(buf);

			// Login
			buf = new EncodingBuffer(1000);
			// Login fields in order: message id, protocol version, user name, hex SHA-1 of the
			// password, machine name, an empty string, application name and API name.
			buf.AddInt(msg_id);
			buf.AddUInt64(PROTVER_APP_V2);
			buf.AddString(m_servers[m_server].Username);
			buf.AddString(SHA1_HashString(m_servers[m_server].Password));
			buf.AddString(Environment.MachineName);
			buf.AddString("");
			buf.AddString(m_appName);
			buf.AddString(m_apiName);
			buf.CreateHeader((byte) protocol_flag.SINGLE,
			                 (int) client_command.client_command_login, -1);
			// OnConnected is raised once the wait returns, without checking m_response.Finished.
			executeCommand(buf, false);
			if (OnConnected != null)
				OnConnected(m_servers[m_server]);
		}

		#endregion

		#region Private functions

		/// <summary>
		/// Hashes the UTF-8 bytes and formats each byte as two uppercase hex characters; "{0,2:X}"
		/// right-aligns with a space, so byte 0x0A becomes " A" and then "0A" after the Replace. A
		/// 20-byte SHA-1 hash gives 40 characters.
		/// </summary>
		private string SHA1_HashString(string s)
		{
			var sha1 = new SHA1CryptoServiceProvider();
			byte[] hashedBytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
			string hashed64 = "";
			foreach (byte b in hashedBytes)
			{
				hashed64 += string.Format("{0,2:X}", b);
			}
			hashed64 = hashed64.Replace(" ", "0");
			return hashed64;
		}

		/// <summary>
		/// Payloads over 1000 bytes are split into chunks of at most 1000, each with its own header
		/// and all sharing one fresh message id. SOM is set on the first chunk and EOM on the last.
		/// Example: 2500 bytes become 1000 (SOM), 1000 (no flag) and 500 (EOM). A payload of
		/// exactly 1000 bytes goes out as one frame.
		/// </summary>
		private void sendBuffer(EncodingBuffer buf)
		{
			if (buf.Length > 1000)
			{
				bool som = true;
				int mid = m_messageIds.GetId();

				int pos = 0;
				while (pos != buf.Length)
				{
					int left = buf.Length - pos;
					int compLen = left > 1000 ? 1000 : left;
					// The last chunk is the one that reaches the end of buf; when only one chunk
					// remains it carries both flags only if it is also the first.
					bool eom = pos + compLen >= buf.Length;

					var tmp = new EncodingBuffer(1500);
					tmp.Add(buf.Buffer, pos, compLen);
					tmp.CreateHeader(
						(byte)((som?(byte)protocol_flag.SOM:0)|(eom?(byte)protocol_flag.EOM:0)),
						buf.MessageType, mid);

					using (var ms = new MemoryStream(tmp.HeaderSize + tmp.Length))
					{
						ms.Write(tmp.Header, 0, tmp.HeaderSize);
						ms.Write(tmp.Buffer, 0, tmp.Length);
						var frame = ms.ToArray();

						m_writeStream.Write(frame, 0, frame.Length);
						pos += compLen;
						som = false;
					}
				}

				// The shared id goes back to the pool only after every chunk has been written.
				m_messageIds.ReleaseId(mid);
			}
			else
			{
				using (var ms = new MemoryStream(buf.HeaderSize + buf.Length))
				{
					ms.Write(buf.Header, 0, buf.HeaderSize);
					ms.Write(buf.Buffer, 0, buf.Length);

					// GetBuffer avoids a copy; writing ms.Length bytes leaves out any unused
					// capacity.
					m_writeStream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
		}

		/// <summary>
		/// Runs every second. Exchange reads and clears the number of reads since the last tick. If
		/// nothing arrived and the stopwatch exceeds m_inactivityTimeout seconds, it reports an
		/// error and disconnects. If data arrived, the stopwatch restarts, so the timeout measures
		/// time since the last tick that saw traffic.
		/// </summary>
		private void serviceTimer(object p)
		{
			if (m_closing)
				return;

			if (Interlocked.Exchange(ref m_tmoCount, 0) == 0)
			{
				if (m_timeout.ElapsedMilliseconds > m_inactivityTimeout*1000)
				{
					try
					{
						if (OnError != null)
							OnError(null, -1, "Inactivity timeout");

						m_timeout.Reset();
						m_timeout.Stop();
						disconnected();
					}
					catch
					{
					}
				}
			}
			else if (!m_closing)
			{
				m_timeout.Reset();
				m_timeout.Start();
			}
		}

		/// <summary>
		/// Empties the buffer pool; analyze calls this after about 60 timer periods in which data
		/// arrived.
		/// </summary>
		private void service()
		{
			m_bufferPool.Clear();
		}

		/// <summary>
		/// Reads until the stream fails. A zero-byte read means the peer closed and becomes an
		/// IOException. Transport exceptions lead to disconnected unless Close is running; any
		/// other exception, including protocol errors thrown by the parser, is first reported
		/// through OnError.
		/// </summary>
		private void readThread(object p)
		{
			try
			{
				while (true)
				{
					var cnt = m_readStream.Read(m_receiveBuffer, 0, m_receiveBuffer.Length);
					if (cnt == 0)
						throw new IOException("Disconnected");
					m_totalBytesRead += cnt;
					analyze(m_receiveBuffer, cnt);
				}
			}
			catch (ObjectDisposedException)
			{
				if (!m_closing)
					disconnected();
			}
			catch (InvalidOperationException)
			{
				if (!m_closing)
					disconnected();
			}
			catch (NotSupportedException)
			{
				if (!m_closing)
					disconnected();
			}
			catch (IOException)
			{
				if (!m_closing)
					disconnected();
			}
			catch (Exception e)
			{
				if (!m_closing)
				{
					try
					{
						if (OnError != null)
							OnError(null, -1, e.Message);
					}
					catch { }
					disconnected();
				}
			}
		}

		/// <summary>
		/// Stops any pending reconnect, closes the connection and, unless m_reconnectInterval is
		/// -1, schedules one reconnect after that many seconds; a period of 0 makes the timer fire
		/// only once.
		/// </summary>
		private void disconnected()
		{
			if (m_reconnectTimer != null)
			{
				m_reconnectTimer.Dispose();
				m_reconnectTimer = null;
			}

			Close();

			if (m_reconnectInterval != -1)
				m_reconnectTimer = new Timer(reconnect, null, m_reconnectInterval * 1000, 0);
		}

		/// <summary>
		/// Clears per-connection state and moves to the next server in round-robin order; with 3
		/// servers, index 2 wraps to 0. If connect or checkMinTime throws, disconnected schedules
		/// the next attempt, so failures keep cycling through the servers.
		/// </summary>
		internal override void reconnect(object p)
		{
			m_messageIds.Clear();
			m_agg.Clear();
			m_fieldSets.Clear();

			m_server++;
			if (m_server >= m_servers.Count)
				m_server = 0;

			try
			{
				connect();

				checkMinTime();
			}
			catch
			{
				disconnected();
			}
		}

		private void analyze(byte[] buf, int length)
		{
			// Increment returns 1 only for the first read since the service timer last cleared the
			// count, so m_serviceCounter grows at most once per timer period.
			if (Interlocked.Increment(ref m_tmoCount) == 1)
			{
				m_serviceCounter++;
				if (m_serviceCounter >= 60)
				{
					m_serviceCounter = 0;
					service();
				}
			}

			for (var idx = 0; idx != length; idx++)
			{
				var b = buf[idx];

				switch (m_state)
				{
					// Byte 255 between frames is skipped. In the flags byte, the top two bits are
					// SOM/EOM, bit 0x20 selects a two-byte length, and the low 4 bits hold the
					// message type; 15 means the type follows in the next byte. Example: 0xC7 is
					// an unfragmented frame with a one-byte length and type 7 (update).
					case transport_state.tstate_header:
						if (b == 255)
							continue;

						m_flags = b;
						m_len = 0;
						m_hpos = 0;
						m_rpos = 0;
						m_lenBytes = (b & 0x20) != 0 ? 2 : 1;
						// client_command_long (15) serves here as the 0x0F mask for the low
						// nibble.
						m_message_type = (server_command) (b & (byte) client_command.client_command_long);
						m_state = (m_message_type == server_command.server_command_long) ?
						          transport_state.tstate_mtype :
						          transport_state.tstate_length;
						break;

					// Only reached for type 15; the full message type is this whole byte.
					case transport_state.tstate_mtype:
						m_message_type = (server_command) b;
						m_state = transport_state.tstate_length;
						break;

					// Two-byte lengths are little-endian: bytes 0x10 0x02 give 0x0210 = 528.
					case transport_state.tstate_length:
						m_parseBuffer[m_hpos++] = b;
						if (m_hpos == m_lenBytes)
						{
							if (m_lenBytes == 1)
								m_len = m_parseBuffer[0];
							else
								m_len = (m_parseBuffer[1] << 8) | m_parseBuffer[0];

							if (m_len > m_parseBuffer.Length)
								throw new IOException("Protocol error: length");

							// Only a frame with both SOM and EOM set has no message-id byte; every
							// fragment carries one.
							m_state = ((m_flags & ((byte)protocol_flag.EOM | (byte)protocol_flag.SOM)) == (byte)protocol_flag.SINGLE)
							          ? transport_state.tstate_data
							          : transport_state.tstate_mid1;
						}
						break;

					// A valid message-id byte has its top bit set and carries the id in the low 7
					// bits; any other value is reported and the connection is dropped.
					case transport_state.tstate_mid1:
						if ((b & 0x80) != 0)
						{
							m_msg_id = b & 0x7F;
							m_state = transport_state.tstate_data;
						}
						else
						{
							if (OnError != null)
								OnError(null, -1, "Protocol error: mid");

							disconnected();
						}
						break;

					// Payload bytes are stored until the declared length is used up; the finished
					// block is then dispatched and parsing returns to the header state.
					case transport_state.tstate_data:
						m_parseBuffer[m_rpos++] = b;
						if (--m_len == 0)
						{
							processBlock(m_parseBuffer, m_rpos);
							m_state = transport_state.tstate_header;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Unfragmented frames are dispatched straight from the parse buffer. Fragments are
		/// appended to a pooled buffer keyed by message id. The first fragment seen for an id fixes
		/// the command type, and later ones grow the buffer through Resize. On the EOM fragment,
		/// the whole payload is dispatched and the buffer goes back to the pool.
		/// </summary>
		private void processBlock(byte[] data, int length)
		{
			if ((m_flags & ((byte) protocol_flag.EOM | (byte) protocol_flag.SOM)) == (byte) protocol_flag.SINGLE)
			{
				m_encBuf.Init(data, length);
				process_packet(m_message_type, m_encBuf);
			}
			else
			{
				Buffer buf;
				if (!m_dataBuffers.TryGetValue(m_msg_id, out buf))
				{
					buf = m_bufferPool.Get(length);
					m_dataBuffers[m_msg_id] = buf;
					buf.Pos = 0;
					buf.Command = (int) m_message_type;
				}
				else
				{
					buf.Resize(buf.Pos + length);
				}

				Array.Copy(data, 0, buf.Data, buf.Pos, length);
				buf.Pos += length;

				if (0 != (m_flags & (byte) protocol_flag.EOM))
				{
					m_encBuf.Init(buf.Data, buf.Pos);
					process_packet((server_command) buf.Command, m_encBuf);
					m_dataBuffers.Remove(m_msg_id);
					m_bufferPool.Release(buf);
				}
			}
		}

		/// <summary>
		/// Unknown server commands are ignored.
		/// </summary>
		private void process_packet(server_command type, EncodingBuffer buf)
		{
			switch (type)
			{
				case server_command.server_command_login_response:
					process_login_response(buf);
					break;
				case server_command.server_command_logout_response:
					process_logout_response(buf);
					break;
				case server_command.server_command_get_response:
					process_get_response(buf);
					break;
				case server_command.server_command_subscribe_response:
					process_subscribe_response(buf);
					break;
				case server_command.server_command_unsubscribe_response:
					process_unsubscribe_response(buf);
					break;
				case server_command.server_command_disconnected:
					process_disconnected(buf);
					break;
				case server_command.server_command_reset:
					process_reset(buf);
					break;
				case server_command.server_command_update:
					process_update(buf);
					break;
				case server_command.server_command_clear:
					process_clear(buf);
					break;
				case server_command.server_command_ping:
					process_ping(buf);
					break;
				case server_command.server_command_status:
					process_status(buf);
					break;
			}
		}

		/// <summary>
		/// Echoes the sequence number back right away. The server time and TCP delay are optional
		/// trailing fields and stay 0 when absent; both are then passed to OnTimingInfo.
		/// </summary>
		private void process_ping(EncodingBuffer buf)
		{
			bool b;
			ulong server_utctime = 0;
			ulong tcpdelay = 0;
			var ping_seqno = buf.GetInt();

			if (!buf.GetEof())
				buf.GetUInt64(out server_utctime, out b);

			if (!buf.GetEof())
				buf.GetUInt64(out tcpdelay, out b);

			var pingResponseBuf = new EncodingBuffer(100);
			pingResponseBuf.AddInt(ping_seqno);
			pingResponseBuf.CreateHeader((byte) protocol_flag.SINGLE,
			                             (int) client_command.client_command_ping_response,
			                             -1);
			sendBuffer(pingResponseBuf);

			if (OnTimingInfo != null)
				OnTimingInfo(server_utctime, tcpdelay);
		}

		/// <summary>
		/// Status packets are accepted and their payload is discarded.
		/// </summary>
		private void process_status(EncodingBuffer buf) { }

		/// <summary>
		/// The caller has already set msg.Result. This reads the error text (null becomes ""),
		/// marks the subscription as failed, reports through OnError with handler exceptions
		/// swallowed, and then completes the pending request so the waiting caller wakes.
		/// </summary>
		private void processError(Message msg, EncodingBuffer buf)
		{
			bool b;
			buf.GetString(out msg.Response, out b);
			if (b)
				msg.Response = "";

			if (msg.Subscription != null)
				msg.Subscription.Error = true;

			try
			{
				if (OnError != null)
					OnError(msg.Subscription, msg.Result, msg.Response);
			}
			catch
			{}

			m_response.Init(msg);
			m_response.Finished = true;
			m_requestEvent.Set();
		}

		/// <summary>
		/// Returns null for ids that are not registered; the lock is needed because the read thread
		/// and request threads both use m_subscriptions.
		/// </summary>
		private Subscription findSubscription(int subscrId)
		{
			Subscription subscr;
			lock (m_subscriptions)
			{
				if (!m_subscriptions.TryGetValue(subscrId, out subscr))
					subscr = null;
			}

			return subscr;
		}

		/// <summary>
		/// On result 0 it skips one int, reads an optional expiry time and the login type, and
		/// completes the login wait. A non-zero result is passed to processError, which reads the
		/// message text.
		/// </summary>
		private void process_login_response(EncodingBuffer buf)
		{
			var msg_id = buf.GetInt();
			m_msg.Subscription = findSubscription(msg_id);
			m_msg.Result = buf.GetInt();

			if (m_msg.Result == 0)
			{
				buf.GetInt();

				if (!buf.GetEof())
				{
					bool b;
					buf.GetDateTime(ref m_expiryTime, out b, 0);
				}

				m_loginType = (RenlefenSessionLoginType) buf.GetInt();

				m_response.Init(m_msg);
				m_response.Finished = true;
				m_requestEvent.Set();
			}
			else
				processError(m_msg, buf);
		}

		private void process_logout_response(EncodingBuffer buf)
		{
			m_response.Finished = true;
			m_requestEvent.Set();
		}

		/// <summary>
		/// Handles both get and subscribe responses. When executeCommand was called with fs set,
		/// the payload is a field set, stored in m_fieldSet for Get or Subscribe to cache.
		/// Otherwise data is parsed only for a known subscription when m_processReply is set. With
		/// no matching subscription, the method returns without signalling, and the waiting request
		/// runs until its timeout.
		/// </summary>
		private void process_get_response(EncodingBuffer buf)
		{
			var msg_id = buf.GetInt();
			m_msg.Subscription = findSubscription(msg_id);
			m_msg.Result = buf.GetInt();

			if (m_msg.Result == 0)
			{
				if (m_fs)
				{
					m_fieldSet = processFieldset(buf);
				}
				else if (m_msg.Subscription != null)
				{
					if (m_processReply)
					{
						if (m_msg.Subscription.Format == AcceptFormat.Table)
							processFulltable(m_msg, buf);
						else
							processText(m_msg, buf);
					}
				}
				else
					return;

				m_response.Init(m_msg);
				m_response.Finished = true;
				m_requestEvent.Set();
			}
			else
				processError(m_msg, buf);
		}

		private void process_subscribe_response(EncodingBuffer buf)
		{
			process_get_response(buf);
		}

		/// <summary>
		/// The subscription id is read and ignored; whichever request is pending is completed.
		/// </summary>
		private void process_unsubscribe_response(EncodingBuffer buf)
		{
			buf.GetInt();

			m_response.Finished = true;
			m_requestEvent.Set();
		}

		/// <summary>
		/// Reads the reason text ("???" when null) and an optional result code, then reports both
		/// through OnError. A waiting request is woken, but Finished is set only for field-set
		/// requests; other waiters see Finished false and throw "Disconnected" or "No response".
		/// </summary>
		private void process_disconnected(EncodingBuffer buf)
		{
			string response;
			bool b;
			buf.GetString(out response, out b);
			if (b)
				response = "???";

			var result = 0;
			if (!buf.GetEof())
				buf.GetInt(out result, out b);

			if (OnError != null)
				OnError(null, result, response);

			if (m_response.Waiting)
			{
				if (m_fs)
				{
					m_response.Finished = true;
				}
				m_requestEvent.Set();
			}
		}

		/// <summary>
		/// Later timestamp fields in updates are offset by this value; see getFieldValue.
		/// </summary>
		private void process_reset(EncodingBuffer buf)
		{
			bool b;
			buf.GetInt64(out m_reference_time, out b);
		}

		/// <summary>
		/// Statistics are counted even when the subscription is unknown, in which case the packet
		/// is dropped. Each record is a record id, a header byte and that many field-id/value
		/// pairs. All non-aggregated records of the packet are delivered in one OnRecordUpdate call
		/// at the end.
		/// </summary>
		private void process_update(EncodingBuffer buf)
		{
			var updates = new List<Update>();

			int msg_id = buf.GetInt();
			m_avgMessageSizeTotal += buf.Length;
			m_avgMessageSizeCount++;
			RenlefenStreamingClient.TotalNumUpdates++;
			Subscription subscr = findSubscription(msg_id);
			if (subscr == null)
				return;

			while (!buf.GetEof())
			{
				m_numUpdates++;
				RenlefenStreamingClient.TotalNumRecordUpdates++;

				ulong record_id;
				bool b;
				// A null record id means the same record as the previous one in this subscription.
				buf.GetUInt64(out record_id, out b);
				if (b)
					record_id = subscr.LastRecordId;

				subscr.LastRecordId = record_id;
				// Header byte: the low 5 bits are the field count, bits 5–6 the update type, and
				// bit 0x80 extends the count with the next byte. Example: 0x81 then 0x02 gives (1
				// << 8) | 2 = 258 fields.
				byte hdr = buf.GetByte();
				var num_fields = hdr & 0x1F;

				if ((hdr & 0x80) != 0)
					num_fields = num_fields << 8 | buf.GetByte();

				var ut = (UpdateType) ((hdr >> 5) & 3);

				var fields = new Field[num_fields];
				string key = null;
				var idx = 0;

				while (num_fields > 0)
				{
					m_numFieldUpdates++;
					var field_id = buf.GetInt();
					if (field_id < 0 || field_id >= subscr.FieldSet.Length)
						throw new IOException("Protocol error: field id");

					var f = new Field();
					fields[idx++] = f;
					f.FieldInfo = subscr.FieldSet[field_id];
					getFieldValue(buf, f.FieldInfo, subscr.Dictionary, out f.Value, m_reference_time);

					// Only Initial updates build a key: key-field values joined by "/", with null
					// written as "<NULL>". For example, key fields "ABC" and 4 give "ABC/4".
					if (ut == UpdateType.Initial && (f.FieldInfo.Flags & FieldFlags.Key) != 0)
					{
						if (key == null)
							key = "";
						else if (key.Length != 0)
							key += "/";

						if (f.Value == null)
							key += "<NULL>";
						else
							key += f.Value.ToString();
					}

					num_fields--;
				}

				// Initial updates record the key for the record id, which can be null when there
				// are no key fields; other update types reuse the stored key.
				if (ut == UpdateType.Initial)
					subscr.Keys[record_id] = key;
				else if (key == null)
					subscr.Keys.TryGetValue(record_id, out key);

				// Subscriptions with a minimum update interval go to the aggregation path instead
				// of the immediate OnRecordUpdate batch.
				if (subscr.MinTimeBetweenUpdates != 0)
				{
					aggregateRecordUpdate(subscr, ut,
					                            record_id, fields);
				}
				else
				{
					var upd = new Update
					          	{
					          		UpdateType = ut,
					          		RecordId = record_id,
					          		Fields = fields,
					          		Key = key
					          	};
					updates.Add(upd);
				}
			}

			if (OnRecordUpdate != null && subscr.MinTimeBetweenUpdates == 0)
				OnRecordUpdate(subscr, updates.ToArray());
		}

		private void process_clear(EncodingBuffer buf)
		{
			var msg_id = buf.GetInt();
			Subscription subscr = findSubscription(msg_id);

			if (OnClearTable != null)
				OnClearTable(subscr);
		}

		/// <summary>
		/// Field ids are the positions of the fields in the order received. Header byte: 0x80
		/// hidden, 0x40 key, with keys numbered in order of appearance, and the low 4 bits the
		/// type; LongIndicator means the real type is in the next byte. Blob lengths are doubled.
		/// </summary>
		private FieldInfo[] processFieldset(EncodingBuffer buf)
		{
			var fields = new List<FieldInfo>();

			buf.GetByte(); // Ignore table full name

			var fieldId = 0;
			var keyNum = 0;
			while (!buf.GetEof())
			{
				bool b;
				byte hdr;

				var fInfo = new FieldInfo();
				fields.Add(fInfo);

				fInfo.Id = fieldId;

				buf.GetString(out fInfo.Nm, out b);
				hdr = buf.GetByte();
				fInfo.Flags = 0;

				if ((hdr & 0x80) != 0) fInfo.Flags |= FieldFlags.Hidden;
				if ((hdr & 0x40) != 0)
				{
					fInfo.Flags |= FieldFlags.Key;
					fInfo.KeyNum = keyNum++;
				}
				else
					fInfo.KeyNum = 0;

				fInfo.Type = (FieldType) (hdr & 0x0F);

				if (fInfo.Type == FieldType.LongIndicator)
					fInfo.Type = (FieldType) buf.GetByte();

				fInfo.Length = buf.GetInt();

				if (fInfo.Type == FieldType.Blob)
					fInfo.Length *= 2;

				fInfo.SortNum = 0;
				fieldId++;
			}

			return fields.ToArray();
		}

		/// <summary>
		/// The first byte carries flags: 0x80 marks a diff table and 0x40 means the rest of the
		/// payload is zlib-compressed. In that case the remainder is decompressed into a new buffer
		/// and parsing continues from its start. The table's own reference time rt, not
		/// m_reference_time, is used for timestamp fields.
		/// </summary>
		private void processFulltable(Message msg, EncodingBuffer buf)
		{
			Field[] currentStatus = null;
			var updates = new List<Update>();
			long lastRecordId = 0;
			byte hdr = buf.GetByte();
			bool difftable = (hdr & 0x80) != 0;
			bool b;

			if ((hdr & 0x40) != 0)
			{
				using (var ms = new MemoryStream(buf.Buffer, buf.GetPos(), buf.Length - buf.GetPos()))
				{
					using (var decompress = new Xceed.Compression.Formats.ZLibCompressedStream(ms))
					{
						var BUFF_SIZE = 32768;
						var data = new byte[BUFF_SIZE];
						using (var outMem = new System.IO.MemoryStream())
						{
							int size = decompress.Read(data, 0, data.Length);

							while (size != 0)
							{
								outMem.Write(data, 0, size);
								size = decompress.Read(data, 0, data.Length);
							}

							var b1 = outMem.ToArray();
							buf = new EncodingBuffer();
							buf.Init(b1, b1.Length);
						}
					}
				}
			}

			long rt;
			buf.GetInt64(out rt, out b);
			var seqNo = buf.GetInt();
			if (msg.Subscription != null)
			{
				if (OnInitTable != null)
				{
					OnInitTable(msg.Subscription, seqNo);
				}
			}

			while (!buf.GetEof())
			{
				Field[] displayStatus;
				long recordId;

				m_numUpdates++;
				// Record ids are delta-encoded against the previous record: 5, 3, 2 decode to 5,
				// 8, 10.
				buf.GetInt64(out recordId, out b);
				recordId += lastRecordId;
				lastRecordId = recordId;

				var num = buf.GetInt();

				displayStatus = new Field[msg.Subscription.FieldSet.Length];

				// In a diff table, the first record's array becomes currentStatus, and each later
				// record starts from a copy of that array's fields before its own fields overwrite
				// them.
				if (difftable)
				{
					if (currentStatus == null)
					{
						currentStatus = displayStatus;
					}
					else
					{
						currentStatus.CopyTo(displayStatus, 0);
					}
				}
				else
				{
					displayStatus = new Field[msg.Subscription.FieldSet.Length];
				}

				string key = "";
				while (num > 0)
				{
					m_numFieldUpdates++;
					var f = new Field();
					var fieldId = buf.GetInt();
					if (fieldId < 0 || fieldId >= displayStatus.Length)
						throw new IOException("Protocol error: field id");
					displayStatus[fieldId] = f;
					f.FieldInfo = msg.Subscription.FieldSet[fieldId];

					getFieldValue(buf, f.FieldInfo, msg.Subscription.Dictionary, out f.Value, rt);

					// Unlike process_update, a key is built for every record here, with parts
					// joined by "/".
					if ((f.FieldInfo.Flags & FieldFlags.Key) != 0)
					{
						if (key.Length != 0)
							key += "/";

						if (f.Value == null)
							key += "<NULL>";
						else
							key += f.Value.ToString();
					}

					num--;
				}

				// Fields absent from the record are filled with DBNull.Value, so every array
				// covers the whole field set.
				for (var di = 0; di < msg.Subscription.FieldSet.Length; di++)
				{
					if (displayStatus[di] == null)
					{
						var f = new Field();
						f.FieldInfo = msg.Subscription.FieldSet[di];
						f.Value = DBNull.Value;
						displayStatus[di] = f;
					}
				}

				msg.Subscription.Keys[(ulong) recordId] = key;

				// Only non-diff tables go to aggregation; diff-table records are always delivered
				// in the batch below.
				if (msg.Subscription.MinTimeBetweenUpdates != 0 && !difftable)
				{
					aggregateRecordUpdate(msg.Subscription, UpdateType.Initial,
					                            (ulong) recordId, displayStatus);
				}
				else
				{
					var upd = new Update
					          	{
					          		UpdateType = UpdateType.Initial,
					          		RecordId = (ulong) recordId,
					          		Fields = displayStatus,
					          		Key = key
					          	};
					updates.Add(upd);
				}
			}

			if (OnRecordUpdate != null && (msg.Subscription.MinTimeBetweenUpdates == 0 || difftable))
				OnRecordUpdate(msg.Subscription, updates.ToArray());

			if (OnTableFilled != null)
				OnTableFilled(msg.Subscription);
		}

		/// <summary>
		/// The compressed size is checked against the bytes left before a zlib stream over exactly
		/// that range is parsed as XML. Text format turns it into headline and body text; any other
		/// format gets the raw inner XML. The result goes to OnText.
		/// </summary>
		private void processText(Message msg, EncodingBuffer buf)
		{
			string s;
			ulong compressedSize;
			bool b;

			buf.GetUInt64(out compressedSize, out b);
			if (compressedSize > (ulong) Math.Max(0, buf.Length - buf.GetPos()))
				throw new IOException("Protocol error: compressed size");
			using (var ms = new MemoryStream(buf.Buffer, buf.GetPos(), (int)compressedSize))
			{
				using (var decompress = new Xceed.Compression.Formats.ZLibCompressedStream(ms))
				{
					var reader = System.Xml.XmlReader.Create(decompress);

					var xml = new XmlDocument();
					xml.Load(reader);

					if (msg.Subscription.Format == AcceptFormat.Text)
						s = convertNewsXmlToText(xml);
					else
						s = xml.InnerXml;

					if (OnText != null)
						OnText(msg.Subscription, s);
				}
			}
		}

		/// <summary>
		/// Returns the headline, a blank line and the body text, preferring a pre element under
		/// body.content. A missing headline or body contributes an empty string.
		/// </summary>
		private string convertNewsXmlToText(System.Xml.XmlDocument xml)
		{
			string result;
			var headNod = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/NewsLines/HeadLine");
			if (headNod == null)
			{
				result = "";
			}
			else
			{
				result = headNod.InnerText;
			}
			var bodyNode = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/ContentItem/DataContent/body/body.content/pre")
				?? xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/ContentItem/DataContent/body/body.content");
			return result + "\r\n\r\n" + (bodyNode == null ? "" : bodyNode.InnerText);
		}

		/// <summary>
		/// Each type is read with a null flag, and a null sets value to null. Unsigned and signed
		/// integers are read as 64-bit values and cast to the declared width. Unknown types yield
		/// null and consume no bytes.
		/// </summary>
		private void getFieldValue(EncodingBuffer buf, FieldInfo field, EncodingDictionary dict, out object value, long referenceTime)
		{
			bool b;

			switch (field.Type)
			{
				case FieldType.Bool:
					bool b1;
					buf.GetBool(out b1, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = b1;
					break;

				case FieldType.UInt8:
					ulong ui1;
					buf.GetUInt64(out ui1, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = (byte) ui1;
					break;

				case FieldType.UInt16:
					ulong ui2;
					buf.GetUInt64(out ui2, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = (ushort) ui2;
					break;

				case FieldType.UInt32:
					ulong ui4;
					buf.GetUInt64(out ui4, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = (uint) ui4;
					break;

				case FieldType.Int16:
					long i2;
					buf.GetInt64(out i2, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = (short) i2;
					break;

				case FieldType.Int32:
					long i4;
					buf.GetInt64(out i4, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = (int) i4;
					break;

				case FieldType.Decimal:
					var d = buf.GetDecimal(out b);
					if (b)
					{
						value = null;
						return;
					}

					value = d;
					break;

				case FieldType.String:
					string str;
					buf.GetString(out str, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = str;
					break;

				case FieldType.Link:
					string lnk;
					buf.GetString(out lnk, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = lnk;
					break;

				case FieldType.Timestamp:
					long tstmp;
					buf.GetInt64(out tstmp, out b);
					if (b)
					{
						value = null;
						return;
					}

					// Milliseconds from the UTC epoch plus the reference time, converted to local
					// time; tstmp 1500 with reference 1000 gives the epoch plus 2.5 seconds.
					var refTime = EncodingBuffer.RenlefenEpochUtc.AddMilliseconds(tstmp + referenceTime);
					value = refTime.ToLocalTime();
					break;

				case FieldType.Time:
					long time;
					buf.GetInt64(out time, out b);
					if (b)
					{
						value = null;
						return;
					}
					// Time values are milliseconds since today's local midnight: 34200000 gives
					// 09:30 today.
					var nowtime = DateTime.Now;
					var timeObject = new DateTime(nowtime.Year, nowtime.Month,nowtime.Day, 0, 0, 0, DateTimeKind.Local);
					value = timeObject.AddMilliseconds(time);
					break;

				case FieldType.Date:
					long dte;
					buf.GetInt64(out dte, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = EncodingBuffer.RenlefenEpochLocal.AddMilliseconds(dte);
					break;

				case FieldType.DictionaryString:
					string ds;
					buf.GetString(dict, out ds, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = ds;
					break;

				// A count followed by that many dictionary strings; null entries are skipped, and
				// the rest are joined with commas.
				case FieldType.Symbol:
					ulong numSymbols;
					buf.GetUInt64(out numSymbols, out b);
					if (b)
					{
						value = null;
						return;
					}

					var s = "";
					while (numSymbols != 0)
					{
						string s2;
						buf.GetString(dict, out s2, out b);
						if (!b)
						{
							if (s.Length != 0)
								s += ",";
							s += s2;
						}
						numSymbols--;
					}

					value = s;
					break;

				case FieldType.Blob:
					string blob;
					buf.GetBinary(out blob, out b);
					if (b)
					{
						value = null;
						return;
					}

					value = blob;
					break;

				default:
					value = null;
					break;
			}
		}

		#endregion

		#region enums

		/// <summary>
		/// SOM marks the first fragment and EOM the last; SINGLE is both bits, an unfragmented
		/// frame.
		/// </summary>
		[Flags]
		private enum protocol_flag
		{
			SOM = 0x80,
			EOM = 0x40,
			SINGLE = 0xC0
		};

		/// <summary>
		/// Values are the low-nibble message types of the frame header; 15 means the type is in a
		/// following byte.
		/// </summary>
		private enum client_command
		{
			client_command_login = 0,
			client_command_logout = 1,
			client_command_get = 2,
			client_command_subscribe = 3,
			client_command_unsubscribe = 4,
			client_command_hello = 5,
			client_command_ping_response = 6,
			client_command_long = 15
		};

		private enum server_command
		{
			server_command_login_response = 0,
			server_command_logout_response = 1,
			server_command_get_response = 2,
			server_command_subscribe_response = 3,
			server_command_unsubscribe_response = 4,
			server_command_disconnected = 5,
			server_command_reset = 6,
			server_command_update = 7,
			server_command_clear = 8,
			server_command_ping = 9,
			server_command_status = 10,
			server_command_long = 15
		};

		/// <summary>
		/// Parse states in the order they occur within one frame; tstate_mtype and tstate_mid1 are
		/// skipped when not needed.
		/// </summary>
		private enum transport_state
		{
			tstate_header,
			tstate_mtype,
			tstate_length,
			tstate_mid1,
			tstate_data
		};

		#endregion

		#region public interface

		/// <summary>
		/// Strips a "renlefen:" prefix (9 characters) and takes the table name before any '?'. For
		/// Table format, the field set is fetched with a "#fs" get request unless cached. The data
		/// request then runs under a temporary subscription. Its results arrive through events
		/// while the call blocks, and the subscription is deleted afterwards.
		/// </summary>
		public override void Get(string prl, AcceptFormat format)
		{
			checkConnection();

			if (prl.StartsWith("renlefen:"))
				prl = prl.Substring(9);

			int msg_id;
			string nam;
			var idx = prl.IndexOf('?');

			if (idx == -1)
				nam = prl;
			else
				nam = prl.Substring(0, idx);

			m_processReply = true; // Not really required, but wont hurt

			if (format == AcceptFormat.Table)
			{
				if (!m_fieldSets.TryGetValue(nam, out m_fieldSet))
				{
					msg_id = m_messageIds.GetId();
					var buf = new EncodingBuffer(10000);
					buf.AddInt(msg_id);
					buf.AddString(nam + "#fs");
					buf.AddUInt64(1);
					buf.CreateHeader((byte) protocol_flag.SINGLE, 
					                 (int) client_command.client_command_get, -1);
					executeCommand(buf, true);
					m_messageIds.ReleaseId(msg_id);
					if (!m_response.Finished)
					{
						if (m_closing)
							throw new Exception("Disconnected");
						throw new Exception("No response (subscr fs)");
					}

					m_fieldSets[nam] = m_fieldSet;
				}

				if (OnFieldsetReceived != null)
					OnFieldsetReceived(null, m_fieldSet);
			}

			// get data
			msg_id = m_messageIds.GetId();
			var subscr = new Subscription(this, msg_id, prl, m_fieldSet, format, 0);

			lock (m_subscriptions)
			{
				m_subscriptions[msg_id] = subscr;
				checkMinTime();
			}

			var buf2 = new EncodingBuffer(10000);
			buf2.AddInt(msg_id);
			buf2.AddString(prl);
			buf2.AddUInt64((ulong) format);
			buf2.CreateHeader((byte) protocol_flag.SINGLE, 
			                  (int) client_command.client_command_get, -1);
			executeCommand(buf2, false);
			m_messageIds.ReleaseId(msg_id);
			if (!m_response.Finished)
			{
				if (m_closing)
					throw new Exception("Disconnected");
				throw new Exception("No response (subscr)");
			}
			// Finished is cleared so that the next request starts from an incomplete response.
			m_response.Finished = false;

			deleteSubscription(subscr);
		}

		public override void Subscribe(string prl, out Subscription subscription)
		{
			Subscribe(prl, 0, out subscription);
		}

		/// <summary>
		/// minTimeBetweenUpdates must be 0 (no aggregation) or at least 200 ms; 100 is rejected.
		/// The aggregation thread is started on the first aggregated subscription. The subscription
		/// is registered before sending so that the initial table reply finds it; on success its id
		/// stays in use for the life of the subscription.
		/// </summary>
		public override void Subscribe(string prl, int minTimeBetweenUpdates, out Subscription subscription)
		{
			if (minTimeBetweenUpdates != 0 && minTimeBetweenUpdates < 200)
				throw new Exception("minTimeBetweenUpdates to low");

			checkConnection();

			if (minTimeBetweenUpdates != 0 && m_aggregateThread == null)
			{
				m_aggregateThread = new Thread(aggregateThread) {IsBackground = true, Name = "aggregateThread"};
				m_aggregateThread.Start();
			}

			if (prl.StartsWith("renlefen:"))
				prl = prl.Substring(9);

			var idx = prl.IndexOf('?');
			int msg_id;
			string nam;

			if (idx == -1)
				nam = prl;
			else
				nam = prl.Substring(0, idx);

			m_processReply = true;

			if (!m_fieldSets.TryGetValue(nam, out m_fieldSet))
			{
				msg_id = m_messageIds.GetId();
				var buf = new EncodingBuffer(10000);
				buf.AddInt(msg_id);
				buf.AddString(nam + "#fs");
				buf.AddUInt64(1);
				buf.CreateHeader((byte) protocol_flag.SINGLE, 
				                 (int) client_command.client_command_get, -1);
				executeCommand(buf, true);
				m_messageIds.ReleaseId(msg_id);
				if (!m_response.Finished)
				{
					if (m_closing)
						throw new Exception("Disconnected");
					throw new Exception("No response (subscr fs)");
				}

				m_fieldSets[nam] = m_fieldSet;
			}

			msg_id = m_messageIds.GetId();
			subscription = new Subscription(this, msg_id, prl,
			                                m_fieldSet, AcceptFormat.Table, minTimeBetweenUpdates);

			if (OnFieldsetReceived != null)
				OnFieldsetReceived(subscription, m_fieldSet);

			lock (m_subscriptions)
			{
				m_subscriptions[msg_id] = subscription;
				checkMinTime();
			}

			var buf2 = new EncodingBuffer(10000);
			buf2.AddInt(msg_id);
			buf2.AddString(prl);

			buf2.AddInt(msg_id); // Ignored
			buf2.AddUInt64(1); // Full table

			buf2.CreateHeader((byte) protocol_flag.SINGLE, 
			                  (int) client_command.client_command_subscribe, -1);
			executeCommand(buf2, false);

			if (!m_response.Finished)
			{
				m_messageIds.ReleaseId(msg_id);
				if (m_closing)
					throw new Exception("Disconnected");
				throw new Exception("No response (subscr)");
			}

			m_response.Finished = false;
		}

		/// <summary>
		/// Sends the subscription id twice and waits. On a timeout the id is released and an
		/// exception is thrown; on success the subscription is removed locally.
		/// </summary>
		public override void Unsubscribe(Subscription subscription)
		{
			var buf = new EncodingBuffer(10000);
			buf.AddInt(subscription.Id);
			buf.AddInt(subscription.Id); // Ignored
			buf.CreateHeader((byte) protocol_flag.SINGLE, 
			                 (int) client_command.client_command_unsubscribe, -1);
			executeCommand(buf, false);

			if (!m_response.Finished)
			{
				m_messageIds.ReleaseId(subscription.Id);
				if (m_closing)
					throw new Exception("Disconnected");
				throw new Exception("No response (unsubscr)");
			}

			m_response.Finished = false;
			deleteSubscription(subscription);
		}

		/// <summary>
		/// Raises OnRecordUpdate directly with batches produced by the aggregation path.
		/// </summary>
		internal override void AggOnRecordUpdate(Subscription subscription, Update[] updates)
		{
			OnRecordUpdate(subscription, updates);
		}

		/// <summary>
		/// Locking on m_client lets one request at a time use m_response. m_fs tells
		/// process_get_response whether to parse a field set. The event is reset before sending so
		/// an earlier signal cannot end the wait. The wait lasts up to m_inactivityTimeout seconds,
		/// and callers inspect m_response.Finished to tell success from timeout.
		/// </summary>
		private void executeCommand(EncodingBuffer buf, bool fs)
		{
			lock (m_client)
			{
				m_fs = fs;
				m_requestEvent.Reset();
				if (m_response == null)
				{
					sendBuffer(buf);
					m_requestEvent.WaitOne(m_inactivityTimeout*1000);
				}
				else
				{
					// Waiting lets process_disconnected know a caller is blocked and must be
					// woken.
					m_response.Waiting = true;
					m_response.Finished = false;
					sendBuffer(buf);
					m_requestEvent.WaitOne(m_inactivityTimeout*1000);
					m_response.Waiting = false;
				}
			}
		}

		#endregion
	}
}
