/*
 * Holds the state and logic that the V1 and V2 streaming clients share. Create parses the address
 * into server settings and picks the subclass, and Connect hands the work to the subclass's
 * connect, then either rethrows a failure or schedules a reconnect. Record updates pass through
 * aggregateRecordUpdate into m_agg, which aggregateThread drains per subscription once its minimum
 * time has passed and hands to AggOnRecordUpdate. m_subscriptions and m_agg are shared across
 * threads under their own locks, always taken in that order. proxyConnect opens an HTTP CONNECT
 * tunnel on a TcpClient before any protocol traffic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Common part of the streaming clients: the events, the connection state both protocol
	/// versions share, the aggregation of updates per record and the factory that picks the
	/// protocol from the address.
	/// </summary>
	public abstract class RenlefenStreamingClient : IRenlefenStreamingClient, IDisposable
	{
		public delegate void OnInitTableHandler(Subscription subscription, int numRecords);
		public delegate void OnTableFilledHandler(Subscription subscription);
		public delegate void OnRecordUpdateHandler(Subscription subscription, Update[] updates);
		public delegate void OnClearTableHandler(Subscription subscription);
		public delegate void OnErrorHandler(Subscription subscription, int errorCode, string errorMessage);
		public delegate void OnConnectingHandler(RenlefenServerSettings server);
		public delegate void OnConnectedHandler(RenlefenServerSettings server);
		public delegate void OnDisconnectedHandler();
		public delegate void OnFieldsetReceivedHandler(Subscription subscription, FieldInfo[] fieldSet);
		public delegate void OnTextHandler(Subscription subscription, string text);
		public delegate void OnTimingInfoHandler(ulong serverUtcTime, ulong tcpDelay);

		public abstract event OnInitTableHandler OnInitTable;
		public abstract event OnTableFilledHandler OnTableFilled;
		public abstract event OnRecordUpdateHandler OnRecordUpdate;
		public abstract event OnClearTableHandler OnClearTable;
		public abstract event OnErrorHandler OnError;
		public abstract event OnConnectingHandler OnConnecting;
		public abstract event OnConnectedHandler OnConnected;
		public abstract event OnDisconnectedHandler OnDisconnected;
		public abstract event OnFieldsetReceivedHandler OnFieldsetReceived;
		public abstract event OnTextHandler OnText;
		public abstract event OnTimingInfoHandler OnTimingInfo;

		/// <summary>
		/// Counters over all clients of the process: messages with updates, record updates and
		/// field updates.
		/// </summary>
		public static long TotalNumUpdates;
		public static long TotalNumRecordUpdates;
		public static long TotalNumFieldUpdates;

		/// <summary>
		/// Create adds exactly one entry here.
		/// </summary>
		internal readonly List<RenlefenServerSettings> m_servers = new List<RenlefenServerSettings>();
		internal int m_server;
		internal ProxySettings m_proxy;
		internal TcpClient m_client;
		internal Stream m_readStream;
		internal Stream m_writeStream;
		internal Thread m_readThread;
		internal Thread m_aggregateThread;
		/// <summary>
		/// Starts true, so IsConnected is false until a subclass clears it. It is volatile so that
		/// a write on one thread is seen by the others.
		/// </summary>
		internal volatile bool m_closing = true;
		internal Timer m_serviceTimer;
		internal Timer m_reconnectTimer;
		/// <summary>
		/// In seconds. -1 makes Connect rethrow a failure instead of scheduling a retry.
		/// </summary>
		internal int m_reconnectInterval = -1;
		internal int m_inactivityTimeout = 30;
		internal int m_tmoCount;
		internal readonly Stopwatch m_timeout = new Stopwatch();

		internal readonly Response m_response = new Response();
		internal readonly ManualResetEvent m_requestEvent = new ManualResetEvent(false);
		internal readonly Message m_msg = new Message();
		internal bool m_fs;
		internal bool m_processReply;
		internal FieldInfo[] m_fieldSet;
		internal Dictionary<string, FieldInfo[]> m_fieldSets = new Dictionary<string, FieldInfo[]>();
		/// <summary>
		/// Keyed by subscription Id, the value the replies carry.
		/// </summary>
		internal readonly Dictionary<int, Subscription> m_subscriptions = new Dictionary<int, Subscription>();
		internal readonly BufferPool m_bufferPool = new BufferPool();

		/// <summary>
		/// Pending aggregated updates per subscription, merged per record until the
		/// subscription's minimum time between updates has passed.
		/// </summary>
		internal readonly Dictionary<Subscription, List<Update>> m_agg = new Dictionary<Subscription, List<Update>>();
		/// <summary>
		/// The smallest nonzero MinTimeBetweenUpdates of the subscriptions, or 0 when none is set.
		/// aggregateThread reads it without a lock to size its sleep.
		/// </summary>
		private int m_minTime;

		internal string m_appName;
		internal string m_apiName;
		internal DateTime m_expiryTime;
		internal RenlefenSessionLoginType m_loginType;

		internal long m_totalBytesRead;
		internal long m_numUpdates;
		internal long m_numFieldUpdates;
		internal long m_avgMessageSizeTotal;
		internal long m_avgMessageSizeCount;

		internal RenlefenStreamingClient()
		{
			var entry = Assembly.GetEntryAssembly();
			// GetEntryAssembly can return null, for example under an unmanaged host; the process
			// name is used then.
			m_appName = entry != null ? entry.GetName().Name : Process.GetCurrentProcess().ProcessName;
			m_apiName = "Six.Renlefen.Client1 " + typeof(RenlefenStreamingClient).Assembly.GetName().Version;
		}

		/// <summary>
		/// Protocol version of this client, 1 or 2.
		/// </summary>
		public int Version { get; protected set; }

		public bool IsConnected
		{
			// All three must hold: a TcpClient exists, the client is not closing, and the socket
			// reports connected.
			get { return m_client != null && !m_closing && m_client.Connected; }
		}

		/// <summary>
		/// Average size of the update messages received since the last connect.
		/// </summary>
		public int AverageMessageSize
		{
			// Integer division, so a total of 1000 bytes over 3 messages gives 333.
			get { return m_avgMessageSizeCount == 0 ? 0 : (int)(m_avgMessageSizeTotal / m_avgMessageSizeCount); }
		}

		public static RenlefenStreamingClient Create(string address, string user, string password)
		{
			// Defaults: -1 disables reconnecting, and no proxy is used.
			return Create(address, user, password, -1, null);
		}

		/// <summary>
		/// Builds the client for "v1:host:port,c", "v1:host:port,u" (or without "v1:") or
		/// "v2:host:port" without connecting. reconnectInterval is in seconds, -1 for none.
		/// </summary>
		public static RenlefenStreamingClient Create(string address, string user, string password, int reconnectInterval, ProxySettings proxy)
		{
			var settings = new RenlefenServerSettings { Username = user, Password = password };
			var rest = address;
			RenlefenStreamingClient client;
			// The prefix match ignores case, so "V2:" is accepted too.
			if (rest.StartsWith("v2:", StringComparison.OrdinalIgnoreCase))
			{
				settings.Version = 2;
				rest = rest.Substring(3);
				client = new RenlefenStreamingClientV2();
			}
			else
			{
				if (rest.StartsWith("v1:", StringComparison.OrdinalIgnoreCase))
					rest = rest.Substring(3);
				// Text after the first comma is the compression flag. "host:1234,C" gives
				// Compressed true and leaves "host:1234"; any flag other than "c", after trimming,
				// means uncompressed.
				var comma = rest.IndexOf(',');
				if (comma != -1)
				{
					settings.Compressed = rest.Substring(comma + 1).Trim().ToLower() == "c";
					rest = rest.Substring(0, comma);
				}
				client = new RenlefenStreamingClientV1();
			}

			// Only the last colon splits off the port, so "host:1234" gives Address "host" and
			// Port 1234. A non-numeric port makes int.Parse throw FormatException.
			var colon = rest.LastIndexOf(':');
			if (colon == -1)
				throw new ArgumentException("Address must be host:port", "address");
			settings.Address = rest.Substring(0, colon);
			settings.Port = int.Parse(rest.Substring(colon + 1));

			client.m_servers.Add(settings);
			client.m_reconnectInterval = reconnectInterval;
			client.m_proxy = proxy;
			return client;
		}

		/// <summary>
		/// Connects and logs in. With a reconnect interval a failed attempt is retried later
		/// instead of thrown.
		/// </summary>
		public void Connect()
		{
			try
			{
				connect();
			}
			catch
			{
				// With no interval the failure propagates. Otherwise Close tears the state down
				// and a one-shot timer (period 0) calls reconnect after interval × 1000 ms, for
				// example 5 s becomes 5000 ms.
				if (m_reconnectInterval == -1)
					throw;
				Close();
				m_reconnectTimer = new Timer(reconnect, null, m_reconnectInterval * 1000, 0);
			}
		}

		public abstract void Dispose();
		public abstract void Get(string prl, AcceptFormat format);
		public abstract void Subscribe(string prl, out Subscription subscription);
		public abstract void Subscribe(string prl, int minTimeBetweenUpdates, out Subscription subscription);
		public abstract void Unsubscribe(Subscription subscription);

		internal abstract void connect();
		internal abstract void Close();
		internal abstract void reconnect(object p);
		internal abstract void AggOnRecordUpdate(Subscription subscription, Update[] updates);

		internal void checkConnection()
		{
			if (!IsConnected)
				throw new Exception("Not connected");
		}

		/// <summary>
		/// Recomputes the aggregation tick from the smallest minimum time of the subscriptions.
		/// Called with m_subscriptions locked.
		/// </summary>
		internal void checkMinTime()
		{
			var min = 0;
			foreach (var s in m_subscriptions.Values)
			{
				// Zero means unthrottled and is ignored. Minimum times of 0, 500 and 200 give 200;
				// all zero gives 0.
				if (s.MinTimeBetweenUpdates != 0 && (min == 0 || s.MinTimeBetweenUpdates < min))
					min = s.MinTimeBetweenUpdates;
			}
			m_minTime = min;
		}

		internal void deleteSubscription(Subscription subscription)
		{
			// Takes m_subscriptions before m_agg. Dropping the pending list means aggregateThread
			// never delivers updates of a removed subscription.
			lock (m_subscriptions)
			{
				m_subscriptions.Remove(subscription.Id);
				lock (m_agg)
				{
					m_agg.Remove(subscription);
				}
				checkMinTime();
			}
		}

		/// <summary>
		/// Merges an update into the pending ones of its record: changes join the pending
		/// update's fields, a delete drops a pending insert of the same record.
		/// </summary>
		internal void aggregateRecordUpdate(Subscription subscription, UpdateType updateType, ulong recordId, Field[] fields)
		{
			// A null is replaced with an empty array so that the merge loop and consumers always
			// get an array.
			if (fields == null)
				fields = new Field[0];
			lock (m_agg)
			{
				List<Update> pending;
				if (!m_agg.TryGetValue(subscription, out pending))
				{
					pending = new List<Update>();
					m_agg[subscription] = pending;
				}

				Update last = null;
				// Searches from the end to find the newest pending update of this record.
				for (var i = pending.Count - 1; i >= 0; i--)
				{
					if (pending[i].RecordId == recordId)
					{
						last = pending[i];
						break;
					}
				}

				string key;
				// The key stays null when the record id was not in the initial table.
				subscription.Keys.TryGetValue(recordId, out key);

				// A Change merges into the newest pending New or Change of its record. Each
				// incoming field replaces the one with the same FieldInfo.Id or is appended:
				// pending {1,3} plus incoming {3,4} gives {1,3 new,4}. The pending update keeps
				// its type and key.
				if (last != null && last.UpdateType != UpdateType.Delete && updateType == UpdateType.Change)
				{
					var merged = new List<Field>(last.Fields);
					foreach (var f in fields)
					{
						var idx = merged.FindIndex(m => m.FieldInfo.Id == f.FieldInfo.Id);
						if (idx == -1)
							merged.Add(f);
						else
							merged[idx] = f;
					}
					last.Fields = merged.ToArray();
					return;
				}

				// A Delete after a pending New cancels both, so the consumer never sees the
				// record. Any other combination, such as a Delete after a Change or a New after a
				// Delete, is appended as its own update.
				if (last != null && updateType == UpdateType.Delete && last.UpdateType == UpdateType.New)
				{
					pending.Remove(last);
					return;
				}

				pending.Add(new Update { UpdateType = updateType, RecordId = recordId, Fields = fields, Key = key });
			}
		}

		/// <summary>
		/// Delivers the pending updates of each subscription once its minimum time has passed.
		/// </summary>
		internal void aggregateThread(object p)
		{
			try
			{
				while (true)
				{
					var tick = m_minTime == 0 ? 200 : m_minTime;
					// The sleep never exceeds 100 ms: an m_minTime of 500 still sleeps 100, while
					// 50 sleeps 50. Delivery is thus at most about one sleep late.
					Thread.Sleep(Math.Min(tick, 100));

					var due = new List<KeyValuePair<Subscription, Update[]>>();
					lock (m_agg)
					{
						var now = DateTime.UtcNow;
						foreach (var kv in m_agg)
						{
							// Skips empty lists and subscriptions delivered more recently than
							// their minimum time. LastDelivery starts at DateTime.MinValue, so a
							// first batch is due at once, and a minimum time of 0 is due on every
							// tick.
							if (kv.Value.Count == 0 || (now - kv.Key.LastDelivery).TotalMilliseconds < kv.Key.MinTimeBetweenUpdates)
								continue;
							// Copying and clearing under the lock, then calling handlers outside
							// it, keeps a slow handler from blocking aggregateRecordUpdate.
							due.Add(new KeyValuePair<Subscription, Update[]>(kv.Key, kv.Value.ToArray()));
							kv.Value.Clear();
							kv.Key.LastDelivery = now;
						}
					}

					foreach (var kv in due)
					{
						try
						{
							// Handler exceptions are swallowed so that one failing handler cannot
							// stop delivery for every subscription. A thread abort is rethrown so
							// the thread can end.
							AggOnRecordUpdate(kv.Key, kv.Value);
						}
						catch (ThreadAbortException)
						{
							throw;
						}
						catch
						{
						}
					}
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (ThreadInterruptedException)
			{
			}
		}

		/// <summary>
		/// Opens a tunnel through an HTTP proxy with CONNECT, with basic authentication when the
		/// proxy settings carry a user.
		/// </summary>
		internal void proxyConnect(ProxySettings proxy, string address, int port, TcpClient client)
		{
			var stream = client.GetStream();
			var request = new StringBuilder();
			// An HTTP/1.0 CONNECT to the target host and port, with a matching Host header.
			request.AppendFormat("CONNECT {0}:{1} HTTP/1.0\r\nHost: {0}:{1}\r\n", address, port);
			if (!string.IsNullOrEmpty(proxy.Username))
			{
				// Basic credentials are the base64 of "user:password" in UTF-8, sent only when a
				// user name is set.
				var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.Username + ":" + proxy.Password));
				request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", credentials);
			}
			request.Append("\r\n");
			var bytes = Encoding.ASCII.GetBytes(request.ToString());
			stream.Write(bytes, 0, bytes.Length);

			var head = new StringBuilder();
			// Reads one byte at a time up to the blank line, so nothing past the proxy's header is
			// taken from the stream before the protocol starts.
			while (!head.ToString().EndsWith("\r\n\r\n"))
			{
				var b = stream.ReadByte();
				if (b == -1)
					throw new IOException("Proxy closed the connection");
				head.Append((char)b);
			}
			// A status line such as "HTTP/1.0 200 Connection established" yields "200" at index 1.
			// Anything else throws IOException with the first line of the reply.
			var status = head.ToString().Split(' ');
			if (status.Length < 2 || status[1] != "200")
				throw new IOException("Proxy refused the connection: " + head.ToString().Split('\r')[0]);
		}
	}
}
