/*
 * Implements version 1 of a streaming client over TCP: it connects directly or through a proxy,
 * logs in, and sends text commands such as GET, SUBSCRIBE and UNSUBSCRIBE in framed packets, then
 * blocks until the reply arrives. A background read thread reads 20-byte frame headers and their
 * payloads, joins multi-frame messages by message id, parses a text head (status code, response
 * text, cookie) and passes the binary body to the table, update, field-set or text decoders that
 * raise the client's events. Commands are serialized by a lock and receive their reply through
 * m_requestEvent, m_response, m_fs and m_processReply, which the read thread sets. A one-second
 * service timer detects inactivity, and when the link is lost a one-shot timer reconnects to the
 * next server and resubscribes each stored subscription.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Six.Renlefen.Client1
{
    public class RenlefenStreamingClientV1 : RenlefenStreamingClient
    {
        /// <summary>
        /// Most of these events are raised on the read thread while a message is parsed, so a
        /// handler runs before the next frame is read. Connection events come from whichever thread
        /// calls connect or Close, which can be a timer thread during reconnect.
        /// </summary>
        public override event RenlefenStreamingClient.OnInitTableHandler OnInitTable;
        public override event RenlefenStreamingClient.OnTableFilledHandler OnTableFilled;
        public override event RenlefenStreamingClient.OnRecordUpdateHandler OnRecordUpdate;
        public override event RenlefenStreamingClient.OnClearTableHandler OnClearTable;
        public override event RenlefenStreamingClient.OnErrorHandler OnError;
        public override event RenlefenStreamingClient.OnConnectingHandler OnConnecting;
        public override event RenlefenStreamingClient.OnConnectedHandler OnConnected;
        public override event RenlefenStreamingClient.OnDisconnectedHandler OnDisconnected;
        public override event RenlefenStreamingClient.OnFieldsetReceivedHandler OnFieldsetReceived;
        public override event RenlefenStreamingClient.OnTextHandler OnText;
        public override event RenlefenStreamingClient.OnTimingInfoHandler OnTimingInfo;

        internal RenlefenStreamingClientV1()
        {
            // Marks this client as protocol version 1 for code that reads Version from the base
            // class.
            Version = 1;
        }

        public override void Dispose()
        {
            // The reconnect timer is disposed first so that no scheduled reconnect fires after
            // Close has run.
            if (m_reconnectTimer != null)
            {
                m_reconnectTimer.Dispose();
            }
            Close();
        }

        internal override void reconnect(object p)
        {
            // Pending aggregated updates and cached field sets belong to the old connection, so
            // both are dropped. Each subscription's field set is fetched again in resubscribe.
            m_agg.Clear();
            if (m_fieldSets != null)
            {
                m_fieldSets.Clear();
            }
            // Servers are tried in turn. With three servers and m_server at 2, the index wraps to
            // 0.
            m_server++;
            if (m_server >= this.m_servers.Count)
            {
                m_server = 0;
            }
            try
            {
                // m_messageId is raised above the highest existing subscription id, so the LOGIN
                // and field-set requests on the new connection get cookies that cannot match a
                // stored subscription.
                foreach (KeyValuePair<int, Subscription> subs in m_subscriptions)
                {
                    if (subs.Value.Id > m_messageId)
                    {
                        m_messageId = subs.Value.Id;
                    }
                }
                m_messageId++;
                connect();

                // Recomputes the aggregation timing under the restored subscription set before the
                // SUBSCRIBE commands are sent again.
                checkMinTime();

                foreach (KeyValuePair<int, Subscription> subs in m_subscriptions)
                {
                    resubscribe(subs.Value);
                }
            }
            catch
            {
                // Any failure while connecting or resubscribing closes the link and schedules
                // another attempt, so reconnects repeat until one succeeds or the interval is -1.
                disconnected();
            }
        }

        /// <summary>
        /// Single path to a lost connection: it closes everything and, unless m_reconnectInterval
        /// is -1, starts a one-shot timer (period 0) that calls reconnect after m_reconnectInterval
        /// seconds. For example, an interval of 5 fires once after 5000 ms.
        /// </summary>
        private void disconnected()
        {
            if (m_reconnectTimer != null)
            {
                // Any earlier reconnect timer is dropped, so at most one reconnect is pending.
                m_reconnectTimer.Dispose();
                m_reconnectTimer = null;
            }
            Close();
            if (m_reconnectInterval != -1)
            {
                m_reconnectTimer = new Timer(reconnect, null, m_reconnectInterval * 1000, 0);
            }
        }

        internal override void Close()
        {
            // m_closing is set before the socket is closed, so exceptions that the closing socket
            // raises in the read thread do not start another reconnect. A command waiting for its
            // reply is released and fails.
            m_closing = true;
            m_requestEvent.Set();
            if (m_serviceTimer != null)
            {
                m_serviceTimer.Dispose();
                m_serviceTimer = null;
            }

            if (m_client != null)
            {
                // Handler exceptions are swallowed so that the socket and threads are still
                // released.
                try
                {
                    if (OnDisconnected != null)
                    {
                        OnDisconnected();
                    }
                }
                catch
                {
                }
                m_client.Close();
                // The read thread is not aborted when Close runs on it, which happens when its own
                // catch handlers call disconnected.
                if (m_readThread != null && m_readThread != Thread.CurrentThread)
                {
                    try
                    {
                        m_readThread.Abort();
                    }
                    catch
                    {
                    }
                    m_readThread = null;
                }
                // The aggregation thread is stopped as well; Subscribe or resubscribe start a new
                // one when it is needed again.
                if (m_aggregateThread != null)
                {
                    try
                    {
                        m_aggregateThread.Abort();
                    }
                    catch
                    {
                    }
                    m_aggregateThread = null;
                }
            }
        }

        internal override void connect()
        {
            // The average-update-size counters that processUPDTABLE feeds start again for each
            // connection.
            m_avgMessageSizeTotal = m_avgMessageSizeCount = 0;

            if (OnConnecting != null)
            {
                OnConnecting(m_servers[m_server]);
            }

            m_client = new TcpClient();
            try
            {
                if (m_proxy == null)
                {
                    m_client.Connect(m_servers[m_server].Address, m_servers[m_server].Port);
                }
                else
                {
                    m_client.Connect(m_proxy.Address, m_proxy.Port);
                }
                // Through a proxy, the TCP connection goes to the proxy and proxyConnect then
                // opens the tunnel to the selected server.
                if (m_proxy != null)
                {
                    proxyConnect(m_proxy, m_servers[m_server].Address, m_servers[m_server].Port, m_client);
                }
            }
            catch (Exception)
            {
                // On failure m_client is cleared before the exception propagates, so reconnect's
                // catch sees a client that has not connected.
                m_client = null;
                throw;
            }
            m_client.ReceiveBufferSize = 1048576;
            // For compressed servers only the incoming direction is zlib-decompressed; commands
            // are written uncompressed.
            if (m_servers[m_server].Compressed)
            {
                m_readStream = new Xceed.Compression.Formats.ZLibCompressedStream(m_client.GetStream());
                m_writeStream = m_client.GetStream();
            }
            else
            {
                m_readStream = m_client.GetStream();
                m_writeStream = m_client.GetStream();
            }

            // m_closing is cleared before the read thread starts, so read errors on the new socket
            // lead to disconnected.
            m_closing = false;

            // A new field-set cache per connection, keyed by the request path without its query.
            m_fieldSets = new Dictionary<string, FieldInfo[]>();
            // Zeroing the activity counter and restarting the stopwatch gives the new link a full
            // inactivity window.
            Interlocked.Exchange(ref m_tmoCount, 0);
            m_timeout.Reset();
            m_timeout.Start();
            m_readThread = new Thread(readThread);
            m_readThread.IsBackground = true;
            m_readThread.Name = "readThread";
            m_readThread.Start();
            // The service timer is created once and kept across reconnects until Close disposes
            // it.
            if (m_serviceTimer == null)
            {
                m_serviceTimer = new Timer(serviceTimer, null, 1000, 1000);
            }

            // With m_processReply false, the 200 reply to LOGIN only releases the waiting command
            // and is not parsed as a table or text.
            m_processReply = false;
            // The login sends the user name, password and machine name, plus Application and Api
            // header lines. It blocks until a reply arrives and throws IOException if the link
            // closes first.
            executeCommand(string.Format("LOGIN 1.0 {0} {1} {2}", m_servers[m_server].Username, m_servers[m_server].Password, Environment.MachineName), null, m_messageId++, false, string.Format("Application: {0}\r\nApi: {1}", m_appName, m_apiName));

            if (OnConnected != null)
            {
                OnConnected(m_servers[m_server]);
            }

            if (OnTimingInfo != null)
            {
                OnTimingInfo = null;
            }
        }

        /// <summary>Called in one second interval</summary>
        private void serviceTimer(object p)
        {
            // Skipped while closed, so a socket shutting down is not reported as an inactivity
            // timeout.
            if (m_closing)
            {
                return;
            }

            // m_tmoCount counts completed reads since the last tick; swapping it to 0 both reads
            // and resets it. A count of 0 means no data arrived during the last second.
            if (Interlocked.Exchange(ref m_tmoCount, 0) == 0)
            {
                // m_inactivityTimeout is in seconds. With a value of 30, a link that stays silent
                // for more than 30000 ms is reported and closed.
                if (m_timeout.ElapsedMilliseconds > m_inactivityTimeout * 1000)
                {
                    try
                    {
                        if (OnError != null)
                        {
                            OnError(null, -1, "Inactivity timeout");
                        }
                        m_timeout.Reset();
                        m_timeout.Stop();
                        // disconnected also schedules the reconnect when reconnecting is enabled.
                        disconnected();
                    }
                    catch
                    {
                    }
                }
            }
            else if (!m_closing)
            {
                //restart
                m_timeout.Reset();
                // Any data during the last second restarts the inactivity window.
                m_timeout.Start();
            }
        }

        /// <summary>
        /// Loops over batches: a 20-byte header whose first two bytes hold the number of frames in
        /// the batch, then for each frame its payload. After each frame except the last, the next
        /// frame's header is read into bytes 2 to 19, leaving the count in bytes 0 and 1.
        /// </summary>
        private void readThread(object p)
        {
            try
            {
                while (true)
                {
                    readAll(m_readStream, m_header, 0, 20);

                    int _count = BitConverter.ToUInt16(m_header, 0);
                    while (_count-- != 0)
                    {
                        // Frame layout: bytes 2 to 5 hold the payload length, byte 8 the first and
                        // final flags, bytes 12 to 15 the message id. Payloads above the 2000-byte
                        // receive buffer, or lengths that wrap negative, end the connection.
                        var dataLength = (int)BitConverter.ToUInt32(m_header, 2);
                        if (dataLength < 0 || dataLength > m_receiveBuffer.Length)
                        {
                            throw new IOException("Invalid packet length");
                        }
                        readAll(m_readStream, m_receiveBuffer, 0, dataLength);

                        processedReceived(dataLength);

                        if (_count > 0)
                        {
                            readAll(m_readStream, m_header, 2, 18);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Each exception type that a closed or broken stream can raise leads to a
                // reconnect, unless Close caused it by setting m_closing.
                if (!m_closing)
                {
                    disconnected();
                }
            }
            catch (InvalidOperationException)
            {
                if (!m_closing)
                {
                    disconnected();
                }
            }
            catch (NotSupportedException)
            {
                if (!m_closing)
                {
                    disconnected();
                }
            }
            catch (IOException)
            {
                if (!m_closing)
                {
                    disconnected();
                }
            }
        }

        /// <summary>
        /// Read from stream, blocks until n bytes has been read
        /// </summary>
        private int readAll(Stream s, byte[] buffer, int start, int length)
        {
            // Loops because Stream.Read may return fewer bytes than asked for. A return of 0 means
            // the peer closed the connection.
            if (length == 0)
            {
                return 0;
            }
            int readLength = 0;
            while (length > 0)
            {
                int readLengthStep = s.Read(buffer, start, length);
                if (readLengthStep == 0)
                {
                    throw new IOException("Disconnected");
                }
                start += readLengthStep;
                readLength += readLengthStep;
                length -= readLengthStep;
            }

            // Only the first read after each service-timer tick advances m_serviceCounter, so the
            // counter roughly counts seconds that had traffic.
            if (Interlocked.Increment(ref m_tmoCount) == 1)
            {
                m_serviceCounter++;
                if (m_serviceCounter >= 60)
                {
                    m_serviceCounter = 0;
                    service();
                }
            }
            // Running total of payload and header bytes, kept for statistics.
            m_totalBytesRead += readLength;
            return readLength;
        }

        public override void Subscribe(string prl, out Subscription subscription)
        {
            Subscribe(prl, 0, out subscription);
        }

        public override void Subscribe(string prl, int minTimeBetweenUpdates, out Subscription subscription)
        {
            // 0 disables aggregation; other values from 1 to 199 are rejected.
            if (minTimeBetweenUpdates != 0 && minTimeBetweenUpdates < 200)
            {
                throw new Exception("minTimeBetweenUpdates to low");
            }
            if (m_reconnectInterval == -1)
            {
                checkConnection();
            }

            // The aggregation thread is started only once a subscription needs it, and is shared
            // by all aggregated subscriptions.
            if (minTimeBetweenUpdates != 0 && m_aggregateThread == null)
            {
                m_aggregateThread = new Thread(aggregateThread);
                m_aggregateThread.IsBackground = true;
                m_aggregateThread.Name = "aggregateThread";
                m_aggregateThread.Start();
            }

            // The optional "renlefen:" scheme prefix (9 characters) is stripped before encoding.
            if (prl.StartsWith("renlefen:"))
            {
                prl = prl.Substring(9);
            }
            prl = encodeParmaters(prl);
            string request;
            // The field-set cache key is the path before '?'. For example, "a/b?x=1" uses "a/b".
            int i = prl.IndexOf('?');

            if (i == -1)
            {
                request = prl;
            }
            else
            {
                request = prl.Substring(0, i);
            }
            // While offline with automatic reconnect enabled, the subscription is only recorded,
            // with the field set cached earlier or null, and reconnect sends it once the link
            // returns.
            if (!IsConnected && m_reconnectInterval != -1)
            {
                var messageId1 = ++m_messageId;
                subscription = new Subscription(this, messageId1, prl, m_fieldSet, AcceptFormat.Table, minTimeBetweenUpdates);
                lock (m_subscriptions)
                {
                    m_subscriptions[messageId1] = subscription;
                }
                return;
            }

            m_processReply = true;
            if (!m_fieldSets.TryGetValue(request, out m_fieldSet))
            {
                // The field-set GET takes the current id as cookie and the subscription the id
                // after the next. For example, with m_messageId at 10 the GET uses 10 and the
                // subscription 12.
                var messageId = m_messageId;
                ++m_messageId;
                // With m_fs set, the 200 reply is decoded by processFieldSet into m_fieldSet on
                // the read thread before executeCommand returns.
                executeCommand("GET " + request + "#fs", "table", messageId, true, null);
                // The read thread clears m_response.msg on an error reply to a field-set request,
                // so a null here means the server refused it.
                if (m_response.msg == null)
                {
                    subscription = null;
                    return;
                }
                if (m_response.Result == 303)
                {
                    throw new Exception("303 See other not supported");
                }
                // Only field sets that arrived are cached, so a refused request is retried on the
                // next call.
                m_fieldSets[request] = m_fieldSet;
            }
            var messageId2 = ++m_messageId;
            subscription = new Subscription(this, messageId2, prl, m_fieldSet, AcceptFormat.Table, minTimeBetweenUpdates);
            if (OnFieldsetReceived != null)
            {
                OnFieldsetReceived(subscription, m_fieldSet);
            }
            // checkMinTime runs under the same lock as the registration, so it sees the new
            // subscription.
            lock (m_subscriptions)
            {
                m_subscriptions[messageId2] = subscription;
                checkMinTime();
            }

            // m_messageId equals messageId2 here, so the id in the command line matches the
            // cookie.
            executeCommand("SUBSCRIBE " + prl + " " + m_messageId, "table", messageId2, false, null);
            if (m_response.msg == null)
            {
                subscription = null;
                return;
            }
            // Links the reply message to the subscription object returned to the caller.
            m_response.msg.Subscription = subscription;
        }

        private void resubscribe(Subscription subscription)
        {
            // Cleared first, so a subscription whose field-set request fails keeps no field set
            // from the old connection.
            subscription.FieldSet = null;
            if (subscription.MinTimeBetweenUpdates != 0 && m_aggregateThread == null)
            {
                m_aggregateThread = new Thread(aggregateThread);
                m_aggregateThread.IsBackground = true;
                m_aggregateThread.Name = "aggregateThread";
                m_aggregateThread.Start();
            }

            string prl = subscription.Prl;
            if (prl.StartsWith("renlefen:"))
            {
                prl = prl.Substring(9);
            }
            prl = encodeParmaters(prl);
            string request;
            int i = prl.IndexOf('?');

            if (i == -1)
            {
                request = prl;
            }
            else
            {
                request = prl.Substring(0, i);
            }

            m_processReply = true;
            // Field-set requests reuse the cache that reconnect cleared, so each distinct path is
            // fetched once per connection. Here the full PRL, query included, is sent with "#fs".
            if (!m_fieldSets.TryGetValue(request, out m_fieldSet))
            {
                executeCommand("GET " + prl + "#fs", "table", m_messageId++, true, null);
                if (m_response.msg == null)
                {
                    return;
                }
                if (m_response.Result == 303)
                {
                    throw new Exception("303 See other not supported");
                }
                m_fieldSets[request] = m_fieldSet;
            }
            subscription.FieldSet = m_fieldSet;
            if (OnFieldsetReceived != null)
            {
                OnFieldsetReceived(subscription, m_fieldSet);
            }

            // The subscription keeps its original id, so callers' references and m_subscriptions
            // stay valid across reconnects.
            executeCommand("SUBSCRIBE " + prl + " " + subscription.Id, "table", subscription.Id, false, null);
            if (m_response.msg != null)
            {
                m_response.msg.Subscription = subscription;
            }
        }

        /// <summary>
        /// One-shot request. The reply is decoded on the read thread before executeCommand returns,
        /// so OnText, OnInitTable, OnRecordUpdate and OnTableFilled fire before Get returns.
        /// </summary>
        public override void Get(string prl, AcceptFormat format)
        {
            checkConnection();
            m_processReply = true;
            if (prl.StartsWith("renlefen:"))
            {
                prl = prl.Substring(9);
            }
            prl = encodeParmaters(prl);
            if (format == AcceptFormat.Table)
            {
                string request;
                int i = prl.IndexOf('?');
                if (i == -1)
                {
                    request = prl;
                }
                else
                {
                    request = prl.Substring(0, i);
                }
                if (!m_fieldSets.TryGetValue(request, out m_fieldSet))
                {
                    executeCommand("GET " + request + "#fs", "table", m_messageId++, true, null);
                    if (m_response.msg == null)
                    {
                        throw new Exception("No response");
                    }
                    if (m_response.Result == 303)
                    {
                        throw new Exception("303 See other not supported");
                    }
                    m_fieldSets[request] = m_fieldSet;
                }
                // Raised with a null subscription because Get creates only a temporary one.
                if (OnFieldsetReceived != null)
                {
                    OnFieldsetReceived(null, m_fieldSet);
                }
            }
            else
            {
                m_response.msg = new Message();
            }

            // The temporary subscription is registered so that the reply's cookie resolves to it,
            // which gives the decoders its format and field set.
            var messageId = ++m_messageId;
            var subscription = new Subscription(this, messageId, prl, (format == AcceptFormat.Table) ? m_fieldSet : null, format, 0);
            lock (m_subscriptions)
            {
                m_subscriptions[messageId] = subscription;
            }

            m_response.msg = null;
            executeCommand("GET " + prl, AcceptFormat2String(format), messageId, false, null);
            // The temporary subscription is removed once the reply has been handled.
            deleteSubscription(subscription);
        }

        /// <summary>
        /// Joins the set flags in fixed order. For example, Table with Xml gives "Table,Xml", which
        /// sendCommand lowercases to "accept: table,xml".
        /// </summary>
        private static string AcceptFormat2String(AcceptFormat f)
        {
            string res = "";
            if ((f & AcceptFormat.Table) != 0)
            {
                if (res.Length != 0)
                {
                    res += ",";
                }
                res += "Table";
            }
            if ((f & AcceptFormat.Text) != 0)
            {
                if (res.Length != 0)
                {
                    res += ",";
                }
                res += "Text";
            }
            if ((f & AcceptFormat.Xml) != 0)
            {
                if (res.Length != 0)
                {
                    res += ",";
                }
                res += "Xml";
            }
            return res;
        }

        public override void Unsubscribe(Subscription subscription)
        {
            checkConnection();
            lock (m_subscriptions)
            {
                // Only registered subscriptions can be removed; others raise an exception.
                if (m_subscriptions.ContainsValue(subscription))
                {
                    // The reply to UNSUBSCRIBE only releases the waiting command and is not
                    // decoded.
                    m_processReply = false;
                    // A subscription the server already answered with an error status is not
                    // cancelled on the server; it is only removed locally.
                    if (!subscription.Error)
                    {
                        executeCommand(string.Format("UNSUBSCRIBE {0}", subscription.Id), null, subscription.Id, false, null);
                    }
                    m_subscriptions.Remove(subscription.Id);
                }
                else
                {
                    throw new Exception("Not an active subscription");
                }
                // Pending aggregated updates for the subscription are discarded so they are not
                // delivered later.
                if (m_agg.ContainsKey(subscription))
                {
                    m_agg.Remove(subscription);
                }
                checkMinTime();
            }
        }

        /// <summary>
        /// Percent signs are encoded before spaces, so the signs added for spaces are not encoded
        /// again. "a b" becomes "a%20%b" and "50%" becomes "50%25%". This keeps the PRL a single
        /// token in command lines such as "SUBSCRIBE prl id".
        /// </summary>
        private string encodeParmaters(string s)
        {
            return s.Replace("%", "%25%").Replace(" ", "%20%");
        }

        /// <summary>
        /// Holding the lock on m_client lets only one command wait for its reply at a time. The
        /// event is reset before sending so that a reply arriving quickly is not lost. m_fs is set
        /// under the lock, before sending, because the reply may be handled on the read thread
        /// before Send returns. Close sets the event, so a link lost before the reply fails the
        /// command.
        /// </summary>
        private void executeCommand(string command, string accept, int mid, bool fs, string headers)
        {
            lock (m_client)
            {
                m_fs = fs;
                m_requestEvent.Reset();
                sendCommand(command, accept, mid, headers);
                m_requestEvent.WaitOne();
                if (m_closing)
                {
                    throw new IOException("Disconnected");
                }
            }
        }

        /// <summary>
        /// Called every 60 timeouts
        /// </summary>
        private void service()
        {
            // Drops the pooled buffers so memory from large messages is not kept indefinitely.
            m_bufferPool.Clear();
        }

        private void processedReceived(int length)
        {
            // The frame's payload is appended to the buffer for its message id. The first frame
            // takes a pooled buffer and later frames grow it. For a 2500-byte message in frames of
            // 1000, 1000 and 500 bytes, the buffer is sized 1000, then 2000, then 2500.
            m_dataLength = BitConverter.ToInt32(m_header, 2);
            m_msgId = BitConverter.ToUInt32(m_header, 12);
            if (!m_dataBuffers.TryGetValue(m_msgId, out m_dataBuffer))
            {
                m_dataBuffer = m_bufferPool.Get(m_dataLength);
                m_dataBuffers[m_msgId] = m_dataBuffer;
                m_dataBuffer.Pos = 0;
            }
            else
            {
                m_dataBuffer.Resize(m_dataBuffer.Pos + m_dataLength);
            }
            m_startPos = m_dataBuffer.Pos;

            for (int i = 0; i < length; i++)
            {
                m_dataBuffer.Data[m_dataBuffer.Pos++] = m_receiveBuffer[i];
                // The condition is met only on the last byte copied, so processPacket runs once
                // per frame. The buffer is released only when the final frame completes the
                // message.
                if (m_dataBuffer.Pos >= m_startPos + m_dataLength)
                {
                    //packet complete
                    if (processPacket(m_header, m_dataBuffer.Data, m_startPos, m_dataLength, m_dataBuffer))
                    {
                        m_dataBuffers.Remove(m_msgId);
                        m_bufferPool.Release(m_dataBuffer);
                    }
                }
            }
        }

        /// <summary>
        /// Holds one frame's payload. Its length caps the frame size that readThread accepts.
        /// </summary>
        private readonly byte[] m_receiveBuffer = new byte[2000];
        /// <summary>
        /// Current frame header; bytes 0 and 1 keep the batch's frame count while later headers
        /// overwrite bytes 2 to 19.
        /// </summary>
        private readonly byte[] m_header = new byte[20];
        /// <summary>
        /// Last cookie used; commands and subscriptions take their ids from it.
        /// </summary>
        private int m_messageId;
        /// <summary>
        /// Partial messages by message id, kept until their final frame arrives.
        /// </summary>
        private readonly Dictionary<uint, Buffer> m_dataBuffers = new Dictionary<uint, Buffer>();
        /// <summary>
        /// Scratch state for the frame being handled, used only on the read thread.
        /// </summary>
        private int m_startPos;
        private int m_dataLength;
        private Buffer m_dataBuffer;
        private uint m_msgId;
        /// <summary>
        /// Counts traffic seconds towards the next buffer-pool clear in service.
        /// </summary>
        private int m_serviceCounter;

        /// <param name="buf">message packet to be processed</param>
        /// <returns>true if packet(s) complete</returns>
        private bool processPacket(byte[] header, byte[] _data, int _start, int _length, Buffer buf)
        {
            // Flag bit 1 marks the first frame and bit 2 the final one. A frame with both bits is
            // a whole message. A first frame without bit 2 and a middle frame with neither bit
            // wait for more data. A final frame parses the assembled buffer from offset 0.
            if ((header[8] & 1) != 0 && (header[8] & 2) != 0)
            {
                processMessage(_data, _start + _length);
                return true;
            }
            if ((header[8] & 1) != 0)
            {
                return false;
            }
            if ((header[8] & 2) != 0)
            {
                processMessage(buf.Data, _start + _length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scratch space for one head line; lines over 1000 bytes end the connection with an
        /// IOException.
        /// </summary>
        private readonly byte[] rbuf = new byte[1000];
        /// <summary>
        /// Parses the text head with a small state machine. State 0 reads decimal digits of the
        /// status code up to a space (state 1) or line end (state 2, no response text). State 1
        /// collects the response text without quotes. State 2 collects header lines, reads a
        /// "cookie:" line as a decimal number, and ends at an empty line. For example, "200 OK",
        /// "cookie:42" and an empty line give Result 200, Response "OK" and Cookie 42. The binary
        /// body starts after the empty line.
        /// </summary>
        private void processMessage(byte[] data, int length)
        {
            int state = 0;
            int rbufPos = 0;
            m_msg.Result = 0;
            byte c;
            bool endOfHead = false;
            m_msg.Cookie = -1;
            int i;
            for (i = 0; i < length && !endOfHead; i++)
            {
                c = data[i];
                switch (state)
                {
                    case 0:
                        if (c == 32)
                        {
                            rbufPos = 0;
                            state = 1;
                        }
                        else if (c == '\r')
                        {
                        }
                        else if (c == '\n')
                        {
                            state = 2;
                            rbufPos = 0;
                            m_msg.Response = null;
                        }
                        else
                        {
                            // Each byte is taken as a digit without checking, so only digit
                            // characters give a meaningful code.
                            m_msg.Result = m_msg.Result * 10 + (c - '0');
                        }
                        break;

                    case 1:
                        if (c == '\r')
                        {
                        }
                        else if (c == '\n')
                        {
                            state = 2;
                            if (rbufPos == 0)
                            {
                                m_msg.Response = null;
                            }
                            else
                            {
                                m_msg.Response = Encoding.Default.GetString(rbuf, 0, rbufPos);
                            }
                            rbufPos = 0;
                        }
                        else if (c != '"')
                        {
                            if (rbufPos >= rbuf.Length)
                            {
                                throw new IOException("Header line too long");
                            }
                            rbuf[rbufPos++] = c;
                        }
                        break;

                    case 2:
                        if (c == '\r')
                        {
                        }
                        else if (c == '\n')
                        {
                            if (rbufPos == 0)
                            {
                                endOfHead = true;
                            }
                            else if (
                                rbuf[0] == 'c' && rbuf[1] == 'o' && rbuf[2] == 'o' && rbuf[3] == 'k' && rbuf[4] == 'i' && rbuf[5] == 'e' && rbuf[6] == ':')
                            {
                                m_msg.Cookie = 0;
                                for (int j = 7; j < rbufPos; j++)
                                {
                                    m_msg.Cookie = m_msg.Cookie * 10 + (rbuf[j] - '0');
                                }
                            }
                            rbufPos = 0;
                        }
                        else
                        {
                            if (rbufPos >= rbuf.Length)
                            {
                                throw new IOException("Header line too long");
                            }
                            rbuf[rbufPos++] = c;
                        }
                        break;
                }
            }

            // Every reply except status 700 must name its cookie; without one the connection is
            // closed and any waiting command is released.
            if ((m_msg.Result != 700) && (m_msg.Cookie == -1))
            {
                try
                {
                    if (OnError != null)
                    {
                        OnError(null, -1, "Protocol error (cookie missing)");
                    }
                    if (m_fs)
                    {
                        m_response.msg = null;
                    }
                    Close();
                }
                catch
                {
                }
                m_requestEvent.Set();
                return;
            }

            // Replies whose cookie matches no subscription, such as LOGIN and field-set replies,
            // get a null Subscription.
            if (!m_subscriptions.TryGetValue(m_msg.Cookie, out m_msg.Subscription))
            {
                m_msg.Subscription = null;
            }
            // Start and Length delimit the binary body within Data.
            m_msg.Start = i;
            m_msg.Length = length - i;
            m_msg.Data = data;

            processMessageSplitted(m_msg);
        }

        private void processMessageSplitted(Message m)
        {
            switch (m.Result)
            {
                // 601 replaces a subscription's table: OnClearTable first, then the records. 602
                // carries incremental record updates.
                case 601:
                    if (OnClearTable != null) OnClearTable(m.Subscription);
                    processFULLTABLE(m);
                    break;

                case 602:
                    processUPDTABLE(m);
                    break;

                // 200 completes the pending command. With m_fs the body is a field set. With
                // m_processReply it is a table or text reply decoded according to the
                // subscription's format. Otherwise it is an acknowledgement only.
                case 200:
                    // OK/Done
                    if (m_fs)
                    {
                        //Table FieldSet
                        m_fieldSet = processFieldSet(m);
                    }
                    else if (m_processReply)
                    {
                        //Table
                        if (m.Subscription.Format == AcceptFormat.Table)
                        {
                            processFULLTABLE(m);
                        }
                        else
                        {
                            //Text or Xml
                            processText(m);
                        }
                    }
                    // The reply is stored before the event is set, so the waiting command sees it
                    // when it wakes.
                    m_response.msg = m;
                    m_requestEvent.Set();
                    break;

                // Any other status is an error. The subscription is flagged so Unsubscribe skips
                // the server call, and a field-set request sees a null response.
                default:
                    if (m.Subscription != null)
                    {
                        m.Subscription.Error = true;
                    }
                    try
                    {
                        if (OnError != null)
                        {
                            OnError(m.Subscription, m.Result, m.Response);
                        }
                        if (m_fs)
                        {
                            m_response.msg = null;
                        }
                    }
                    catch
                    {
                    }
                    m_requestEvent.Set();
                    break;
            }
        }

        private void processText(Message m)
        {
            if (OnText != null)
            {
                string s;
                // An empty body gives "", Xml replies are decoded as UTF-8, and other text uses
                // the system's default encoding.
                if (m.Length == 0)
                {
                    s = "";
                }
                else if (m.Subscription.Format == AcceptFormat.Xml)
                {
                    s = Encoding.UTF8.GetString(m.Data, m.Start, m.Length);
                }
                else
                {
                    s = Encoding.Default.GetString(m.Data, m.Start, m.Length);
                }
                OnText(m.Subscription, s);
            }
        }

        private void processUPDTABLE(Message m)
        {
            Field[] fields = null;
            int fieldsPos = 0;
            Field f;

            // The first pass checks that every length stays inside the body and counts the
            // records, so the second pass can read without bounds checks. The body starts with 4
            // bytes that are skipped. Each record has an 8-byte header (2-byte update type, 4-byte
            // record id, 2-byte field count), and each field has an 8-byte header (2-byte id,
            // 2-byte type, 4-byte length) followed by its value.
            var pos = m.Start + m.Length;
            var start = m.Start;

            var ln = 0;
            m_avgMessageSizeTotal += m.Length;
            m_avgMessageSizeCount++;
            start += 4;
            while (start < pos)
            {
                ++ln;
                ensureAvailable(start, 8, pos);
                start += 6;
                ushort na = BitConverter.ToUInt16(m.Data, start);
                start += 2;

                while (na-- > 0)
                {
                    ensureAvailable(start, 8, pos);
                    start += 4;
                    uint len;
                    len = BitConverter.ToUInt32(m.Data, start);
                    start += 4;
                    ensureAvailable(start, len, pos);
                    start += (int)len;
                }
            }
            // One entry per record; entries stay null for aggregated subscriptions, whose records
            // go to aggregateRecordUpdate instead.
            var upds = new Update[ln];
            var pu = 0;

            start = m.Start + 4;

            ++RenlefenStreamingClient.TotalNumUpdates;
            while (start < pos)
            {
                ++m_numUpdates;
                ++RenlefenStreamingClient.TotalNumRecordUpdates;
                var updateType = (UpdateType)BitConverter.ToUInt16(m.Data, start);
                start += 2;
                var recId = BitConverter.ToUInt32(m.Data, start);
                start += 4;
                var numFields = BitConverter.ToUInt16(m.Data, start);
                start += 2;
                // Field objects are kept only when an OnRecordUpdate handler exists; otherwise
                // fields stays null for each record.
                if (OnRecordUpdate != null)
                {
                    fields = new Field[numFields];
                    fieldsPos = 0;
                }
                string key = null;
                while (numFields-- > 0)
                {
                    ++m_numFieldUpdates;
                    ++RenlefenStreamingClient.TotalNumFieldUpdates;
                    ushort fieldId = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    ushort type = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    uint len;
                    len = BitConverter.ToUInt32(m.Data, start);
                    start += 4;
                    f = new Field();
                    // The field id indexes the subscription's field set, so it must be below the
                    // field-set length.
                    f.FieldInfo = m.Subscription.FieldSet[fieldId];
                    getFieldValue(m.Data, start, type, (int)len, out f.Value);
                    // The key is built only for Initial updates, by joining key-flagged field
                    // values with "/" in wire order, with "<NULL>" for an empty value. Key fields
                    // "ABC" and 5 give "ABC/5".
                    if (updateType == UpdateType.Initial && (m.Subscription.FieldSet[fieldId].Flags & FieldFlags.Key) != 0)
                    {
                        if (key == null)
                        {
                            key = "";
                        }
                        else if (key.Length != 0)
                        {
                            key += "/";
                        }

                        if (f.Value == null)
                        {
                            key += "<NULL>";
                        }
                        else
                        {
                            key += f.Value.ToString();
                        }
                    }
                    if (OnRecordUpdate != null)
                    {
                        fields[fieldsPos++] = f;
                    }
                    start += (int)len;
                }
                // Initial updates store the record's key. Other updates look it up by record id,
                // so they get the key from the record's initial image.
                if (updateType == UpdateType.Initial)
                {
                    m.Subscription.Keys[recId] = key;
                }
                if (key == null)
                {
                    m.Subscription.Keys.TryGetValue(recId, out key);
                }
                if (m.Subscription.MinTimeBetweenUpdates != 0)
                {
                    aggregateRecordUpdate(m.Subscription, updateType, recId, fields);
                }
                else
                {
                    var updx = new Update();
                    updx.UpdateType = updateType;
                    updx.RecordId = recId;
                    updx.Fields = fields;
                    updx.Key = key;
                    upds[pu++] = updx;
                }
            }
            // The batch is raised once per message, and only for subscriptions without
            // aggregation.
            if (OnRecordUpdate != null && m.Subscription.MinTimeBetweenUpdates == 0)
            {
                OnRecordUpdate(m.Subscription, upds);
            }
        }

        /// <summary>
        /// Lets the base class's aggregation path deliver gathered updates, since a C# event can be
        /// raised only from the class that declares it.
        /// </summary>
        internal override void AggOnRecordUpdate(Subscription subscription, Update[] updates)
        {
            OnRecordUpdate(subscription, updates);
        }

        private void processFULLTABLE(Message m)
        {
            Field[] fields = null;
            int fieldsPos = 0;
            Field f;

            // Same two-pass scheme as processUPDTABLE, but each record header is 6 bytes (4-byte
            // record id, 2-byte field count) and has no update type, because every record is an
            // initial image.
            var recordCount = 0;
            var pos = m.Start + m.Length;
            var start = m.Start + 4;
            while (start < pos)
            {
                recordCount++;
                ensureAvailable(start, 6, pos);
                start += 4;
                ushort na = BitConverter.ToUInt16(m.Data, start);
                start += 2;

                while (na-- > 0)
                {
                    ensureAvailable(start, 8, pos);
                    start += 4;
                    uint len;
                    len = BitConverter.ToUInt32(m.Data, start);
                    start += 4;
                    ensureAvailable(start, len, pos);
                    start += (int)len;
                }
            }
            var upds = new Update[recordCount];
            var pu = 0;

            // OnInitTable gets the record count before any record is delivered. It is skipped when
            // the reply has no subscription.
            if (m.Subscription != null && OnInitTable != null)
            {
                OnInitTable(m.Subscription, recordCount);
            }

            start = m.Start + 4;
            while (start < pos)
            {
                ++m_numUpdates;
                uint recId = BitConverter.ToUInt32(m.Data, start);
                start += 4;

                ushort numFields = BitConverter.ToUInt16(m.Data, start);
                start += 2;
                if (OnRecordUpdate != null)
                {
                    fields = new Field[numFields];
                    fieldsPos = 0;
                }
                // Unlike updates, every record gets a key, which is "" when no field is flagged as
                // key.
                string key = "";
                while (numFields-- > 0)
                {
                    ++m_numFieldUpdates;
                    ushort fieldId = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    ushort type = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    uint len;
                    len = BitConverter.ToUInt32(m.Data, start);
                    start += 4;

                    f = new Field();
                    f.FieldInfo = m.Subscription.FieldSet[fieldId];
                    getFieldValue(m.Data, start, type, (int)len, out f.Value);
                    if ((m.Subscription.FieldSet[fieldId].Flags & FieldFlags.Key) != 0)
                    {
                        if (key.Length != 0)
                        {
                            key += "/";
                        }

                        if (f.Value == null)
                        {
                            key += "<NULL>";
                        }
                        else
                        {
                            key += f.Value.ToString();
                        }
                    }
                    if (OnRecordUpdate != null)
                    {
                        fields[fieldsPos++] = f;
                    }
                    start += (int)len;
                }
                // Overwrites any key the record id had before, so a full table resets the key map
                // entries it contains.
                m.Subscription.Keys[recId] = key;
                if (m.Subscription.MinTimeBetweenUpdates != 0)
                {
                    aggregateRecordUpdate(m.Subscription, UpdateType.Initial, recId, fields);
                }
                else
                {
                    var updx = new Update();
                    updx.UpdateType = UpdateType.Initial;
                    updx.RecordId = recId;
                    updx.Fields = fields;
                    updx.Key = key;
                    upds[pu++] = updx;
                }
            }
            if (OnRecordUpdate != null && m.Subscription.MinTimeBetweenUpdates == 0)
            {
                OnRecordUpdate(m.Subscription, upds);
            }
            // OnTableFilled follows the records, including aggregated ones that were only queued.
            if (OnTableFilled != null)
            {
                OnTableFilled(m.Subscription);
            }
        }

        /// <summary>
        /// Uses the same checked counting pass, then decodes each field description from its
        /// attributes. Each entry has 4 skipped bytes and a 2-byte attribute count. Each attribute
        /// has a 2-byte kind, a 2-byte value type, a 4-byte length and a value.
        /// </summary>
        private FieldInfo[] processFieldSet(Message m)
        {
            var fieldCount = 0;
            var end = m.Start + m.Length;

            var start = m.Start + 4;
            while (start < end)
            {
                fieldCount++;
                ensureAvailable(start, 6, end);
                start += 4;
                ushort na = BitConverter.ToUInt16(m.Data, start);
                start += 2;

                while (na-- > 0)
                {
                    ensureAvailable(start, 8, end);
                    start += 4;
                    uint len;
                    len = BitConverter.ToUInt32(m.Data, start);
                    start += 4;
                    ensureAvailable(start, len, end);
                    start += (int)len;
                }
            }
            var fs = new FieldInfo[fieldCount];

            start = m.Start + 4;
            int index = 0;
            while (start < end)
            {
                start += 4;
                ushort numArg = BitConverter.ToUInt16(m.Data, start);
                start += 2;
                var fieldinfo = new FieldInfo();
                while (numArg-- > 0)
                {
                    ushort typ, argType;
                    uint argLength;
                    typ = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    argType = BitConverter.ToUInt16(m.Data, start);
                    start += 2;
                    argLength = BitConverter.ToUInt32(m.Data, start);
                    start += 4;
                    object v;
                    getFieldValue(m.Data, start, argType, (int)argLength, out v);
                    // Attribute kinds: 0 name, 1 flags, 2 key number, 3 sort number, 4 type, 5
                    // length; other kinds are skipped. The unboxing casts require the value to
                    // decode to the exact type, for example UInt32 for flags, otherwise an
                    // InvalidCastException is thrown.
                    switch (typ)
                    {
                        case 0: // name
                            fieldinfo.Nm = (string)v;
                            break;

                        case 1:
                            fieldinfo.Flags = (FieldFlags)(uint)v;
                            break;

                        case 2:
                            fieldinfo.KeyNum = (ushort)v;
                            break;

                        case 3:
                            fieldinfo.SortNum = (ushort)v;
                            break;

                        case 4:
                            fieldinfo.Type = (FieldType)(ushort)v;
                            break;

                        case 5:
                            fieldinfo.Length = (int)(uint)v;
                            break;
                    }
                    start += (int)argLength;
                }
                // A field's Id is its position in the array, which is the index that update
                // records use.
                fieldinfo.Id = index;
                fs[index++] = fieldinfo;
            }
            return fs;
        }

        /// <summary>
        /// The comparison uses long arithmetic, so a 32-bit length near 4 GB cannot wrap. For
        /// example, start 100, count 60 and end 150 throw because only 50 bytes remain.
        /// </summary>
        private static void ensureAvailable(int start, long count, int end)
        {
            if (start < 0 || count < 0 || count > (long)end - start)
            {
                throw new IOException("Invalid message length");
            }
        }

        private void getFieldValue(byte[] data, int start, ushort type, int length, out object value)
        {
            // A zero-length value is null for every type.
            if (length == 0)
            {
                value = null;
                return;
            }
            switch ((FieldType)type)
            {
                case FieldType.Bool:
                    value = data[start] != 0;
                    break;
                case FieldType.UInt8:
                    value = data[start];
                    break;
                case FieldType.UInt16:
                    value = BitConverter.ToUInt16(data, start);
                    break;
                case FieldType.UInt32:
                    value = BitConverter.ToUInt32(data, start);
                    break;
                case FieldType.Int16:
                    value = BitConverter.ToInt16(data, start);
                    break;
                case FieldType.Int32:
                    value = BitConverter.ToInt32(data, start);
                    break;
                case FieldType.Decimal:
                    value = BitConverter.ToDouble(data, start);
                    break;
                case FieldType.String:
                case FieldType.Link:
                    // The last byte of a string value is left out of the text, so a value of
                    // length 4 gives a 3-character string.
                    value = Encoding.Default.GetString(data, start, length - 1);
                    break;
                // Timestamp layout: 2-byte year, month, day, hour, minute, second, hundredths. The
                // hundredths are multiplied by 10 to get milliseconds, so 25 gives 250 ms. A first
                // byte of 255 means there is no date and today's date is used. An hour of 255
                // means there is no time and midnight is used. When both are 255 the value is
                // DBNull.
                case FieldType.Timestamp:
                    if (data[start] == 255)
                    {
                        if (data[start + 4] == 255)
                        {
                            value = DBNull.Value;
                        }
                        else
                        {
                            var now = DateTime.Now;
                            value = new DateTime(now.Year, now.Month, now.Day, data[start + 4], data[start + 5], data[start + 6], data[start + 7] * 10);
                        }
                    }
                    else
                    {
                        if (data[start + 4] == 255)
                        {
                            value = new DateTime(BitConverter.ToInt16(data, start), data[start + 2], data[start + 3]);
                        }
                        else
                        {
                            value = new DateTime(BitConverter.ToInt16(data, start), data[start + 2], data[start + 3], data[start + 4], data[start + 5], data[start + 6], data[start + 7] * 10);
                        }
                    }
                    break;
                case FieldType.Symbol:
                    value = BitConverter.ToUInt16(data, start);
                    break;
                // Unknown types give null rather than an error.
                default:
                    value = null;
                    break;
            }
        }

        /// <summary>
        /// Splits the request text into frames of at most 1000 bytes, each with a 20-byte header
        /// laid out like the one read in readThread. For example, a 2500-byte request gives frames of
        /// 1000, 1000 and 500 bytes with flag values 5, 0 and 2. A request that fits one frame gets
        /// 7.
        /// </summary>
        private void sendCommand(string command, string accept, int mid, string headers)
        {
            var first = true;
            if (!string.IsNullOrEmpty(accept))
            {
                accept = "accept: " + accept.ToLower() + "\r\n";
            }
            else
            {
                accept = "";
            }
            // The request text is the command line, a cookie line, an optional accept line,
            // optional extra header lines and a closing empty line. The cookie line lets the
            // reader match the reply to its command or subscription.
            var d = Encoding.Default.GetBytes(string.Format("{0}\r\ncookie: {1}\r\n{2}{3}\r\n", command, mid, accept, headers == null ? "" : headers + "\r\n"));

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.Default))
                {
                    var start = 0;
                    while (start < d.Length)
                    {
                        var rest = d.Length - start;
                        var bytes = rest > 1000 ? 1000 : rest;
                        var final = start + bytes >= d.Length;

                        //8
                        writer.Write((Int16)1); //ver
                        // The header fields add up to 20 bytes: 2 version, 4 length, 2 checksum, 2
                        // flags, 2 reserved, 4 message id, 4 application message id.
                        writer.Write(bytes);//length
                        writer.Write((UInt16)Fletcher(d, start, bytes));//checksum
                        //12
                        writer.Write((Int16)((first ? 5 : 0) + (final ? 2 : 0))); //archived | final source
                        writer.Write((Int16)0);
                        writer.Write(mid);//msgid
                        writer.Write(0);//appmsgid
                        writer.Write(d, start, bytes);
                        first = false;
                        start += bytes;
                    }

                    // All frames are built in memory and written with one call, so the frames of
                    // one command are not split by partial writes.
                    m_writeStream.Write(ms.ToArray(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Fletcher-style checksum: two running sums modulo 255 give check bytes checkX (low byte)
        /// and checkY (high byte). For the single byte 0x01: sum1 = 1 and sum2 = 1, checkX = 255 -
        /// 2 = 253, checkY = 255 - (254 % 255) = 1, and the result is 253 + 256 = 509.
        /// </summary>
        private static int Fletcher(byte[] data, int off, int len)
        {
            var sum1 = 0;
            var sum2 = 0L;
            for (int i = 0; i < len; ++i)
            {
                var tmp = (int)data[off + i];
                tmp &= 0xff;
                sum1 += tmp;
                if (sum1 >= 255)
                {
                    sum1 -= 255;
                }
                sum2 += sum1;
            }
            sum2 = sum2 % 255;
            var checkX = 255 - ((int)(sum2 + sum1) % 255);
            var checkY = 255 - ((sum1 + checkX) % 255);
            var y = (checkY << 8) & 0xff00;
            return checkX + y;
        }
    }
}
