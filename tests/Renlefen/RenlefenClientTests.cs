/*
 * Exercises the request and streaming clients of both protocol versions against an in-process
 * market-data server, started in the constructor on two free loopback ports, one plain and one
 * compressed, and stopped in Dispose. The address helper turns a version and a compression flag
 * into the client's address string, and waitFor polls a condition until a deadline. The tests
 * cover snapshot tables, text items, subscriptions with and without aggregation, login and path
 * errors, lost links, inactivity, reconnects and some V2 encoding parts. Tests that change server
 * settings or stop the server affect only their own case, because xUnit builds a new class
 * instance, and so a new server, for every test case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Six.Renlefen.Client1;
using Xunit;

namespace Tests.Renlefen
{
    /// <summary>
    /// The streaming clients against the market-data server stand-in, started per test on free
    /// loopback ports (a plain and a compressed one).
    /// </summary>
    public class RenlefenClientTests : IDisposable
    {
        /// <summary>
        /// Path of the stock snapshot table, used both for one-off queries and for subscriptions.
        /// </summary>
        private const string Stocks = "/snapshot/rt/stock/all";
        /// <summary>
        /// Serves the files of the renlefen-data folder beside the server's assembly; owned by this
        /// instance and ended in Dispose.
        /// </summary>
        private readonly RenlefenServer.Server m_server;
        /// <summary>
        /// Ports the server reports after binding to port 0: m_port for the plain listener, m_cport
        /// for the compressed one.
        /// </summary>
        private readonly int m_port;
        private readonly int m_cport;

        public RenlefenClientTests()
        {
            // CodeBase is a URI, so it goes through Uri.LocalPath to become a file path before its
            // folder is taken.
            var dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(RenlefenServer.Server).Assembly.CodeBase).LocalPath), "renlefen-data");
            m_server = new RenlefenServer.Server(dir);
            // Both listeners belong to one server object, so the single Stop in Dispose ends both.
            m_port = m_server.Start(0, false);
            m_cport = m_server.Start(0, true);
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        private string address(int version, bool compressed)
        {
            var port = compressed ? m_cport : m_port;
            return version == 1 ? "v1:127.0.0.1:" + port + (compressed ? ",c" : ",u") : "v2:127.0.0.1:" + port;
        }

        private static void waitFor(Func<bool> condition, int seconds = 10)
        {
            // A condition that is already true returns at once; otherwise it is polled every 20 ms
            // and the test fails with "timed out" once the deadline has passed.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(1, true)]
        [InlineData(2, false)]
        [InlineData(2, true)]
        public void SnapshotQueryFillsDataSet(int version, bool compressed)
        {
            DataTable t;
            // The client is disposed before the table is inspected, so the returned DataTable has
            // to stand on its own without the connection.
            using (var c = RenlefenRequestClient.Create(address(version, compressed), "demo", "demo"))
                t = c.Query((compressed ? "renlefen:" : "") + Stocks).Tables[0];

            Assert.Equal(new[] { "Id", "Name", "Mkt", "Last", "Volume", "Time", "Date", "Trades", "Halted", "Isin" },
                t.Columns.Cast<DataColumn>().Select(col => col.ColumnName));
            Assert.Equal(new[] { "ABBN", "NESN", "UBSG" }, t.Rows.Cast<DataRow>().Select(r => (string)r["Id"]));
            var abb = t.Rows[0];
            // Convert and a six-decimal precision accept whichever numeric type the column has and
            // small binary rounding.
            Assert.Equal(45.12, Convert.ToDouble(abb["Last"]), 6);
            Assert.Equal("XSWX", abb["Mkt"]);
            Assert.Equal(1000, Convert.ToInt32(abb["Volume"]));
            // The milliseconds (250) must survive, so the time value carries sub-second precision.
            Assert.Equal(new DateTime(2026, 12, 13, 9, 30, 15, 250), (DateTime)abb["Time"]);
            // Only the date part of Date is compared.
            Assert.Equal(new DateTime(2026, 12, 13), ((DateTime)abb["Date"]).Date);
            Assert.Equal("CH0012221716", abb["Isin"]);
            Assert.True(t.Rows[2].IsNull("Last"));
            Assert.True(Convert.ToBoolean(t.Rows[2]["Halted"]));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, false)]
        public void NewsItemAsText(int version, bool compressed)
        {
            using (var c = RenlefenRequestClient.Create(address(version, compressed), "demo", "demo"))
            {
                // The item is asked for as HTML, yet the asserts expect text with a CRLF blank
                // line after the title.
                var text = c.QueryText("/news/rt/item1", AcceptFormat.Html);
                Assert.StartsWith("ABB raises its outlook\r\n\r\n", text);
                Assert.EndsWith("higher orders in the coming year.", text);
            }
        }

        /// <summary>
        /// Initial table, then change, new, delete and change of the new record, then a reload.
        /// The records as they stand just before the reload's clear are checked, then after it.
        /// </summary>
        [Theory]
        [InlineData(1, false, 0)]
        [InlineData(1, true, 400)]
        [InlineData(2, false, 0)]
        [InlineData(2, true, 400)]
        public void SubscriptionPlaysUpdates(int version, bool compressed, int aggregate)
        {
            // Mirror of the subscribed table, keyed by record id, each record a
            // field-name-to-value map; the handlers may run on another thread than the test, so
            // every access locks rows.
            var rows = new Dictionary<ulong, Dictionary<string, object>>();
            // Deep copy of rows taken in OnClearTable, so the state before the reload can be
            // checked after it.
            Dictionary<ulong, Dictionary<string, object>> beforeClear = null;
            // Type of every update in arrival order, later used to count Change updates.
            var types = new List<UpdateType>();
            // initCount starts at -1 so that a missing OnInitTable cannot pass as a table of zero
            // rows.
            int fieldCount = 0, initCount = -1, filled = 0;
            using (var c = RenlefenStreamingClient.Create(address(version, compressed), "demo", "demo"))
            {
                c.OnFieldsetReceived += (s, fs) => fieldCount = fs.Length;
                c.OnInitTable += (s, n) => initCount = n;
                c.OnTableFilled += s => filled++;
                c.OnClearTable += s =>
                {
                    lock (rows)
                    {
                        // Copies each inner map too, so the saved state shares no objects with the
                        // records rebuilt after the clear.
                        beforeClear = rows.ToDictionary(kv => kv.Key, kv => new Dictionary<string, object>(kv.Value));
                        rows.Clear();
                    }
                };
                c.OnRecordUpdate += (s, updates) =>
                {
                    lock (rows)
                    {
                        foreach (var u in updates)
                        {
                            types.Add(u.UpdateType);
                            if (u.UpdateType == UpdateType.Delete)
                            {
                                // A delete of an unknown id fails the test, so deletes must refer
                                // to records seen before.
                                Assert.True(rows.Remove(u.RecordId));
                                continue;
                            }
                            // Anything but a Change (initial rows and new records) starts an empty
                            // record; a Change writes into the existing one and throws
                            // KeyNotFoundException if the id is unknown.
                            if (u.UpdateType != UpdateType.Change)
                                rows[u.RecordId] = new Dictionary<string, object>();
                            // Null entries in Fields are skipped, so only the fields an update
                            // carries overwrite stored values.
                            foreach (var f in u.Fields.Where(f => f != null))
                                rows[u.RecordId][f.FieldInfo.Nm] = f.Value;
                        }
                    }
                };
                c.Connect();
                Subscription sub;
                // With aggregate 0 every update arrives on its own; with 400 the client
                // aggregates, which merges a new record's later change into its insert.
                c.Subscribe(Stocks, aggregate, out sub);
                // Checked right after Subscribe returns, so the field set and the init count must
                // both have arrived during the Subscribe call.
                Assert.Equal(10, fieldCount);
                Assert.Equal(3, initCount);

                // Waits until the reload's clear has happened and the reloaded table holds three
                // records again.
                waitFor(() => { lock (rows) return beforeClear != null && rows.Count == 3; });
                // Extra time for updates still held by aggregation; anything arriving late would
                // then change the state and fail the checks below.
                Thread.Sleep(aggregate + 200);
                lock (rows)
                {
                    // Before the clear and after the reload alike: one initial record is gone and
                    // record 4 was added, and record 1 keeps its Name from the initial row while
                    // Last and Volume come from the change.
                    foreach (var state in new[] { beforeClear, rows })
                    {
                        Assert.Equal(new ulong[] { 1, 3, 4 }, state.Keys.OrderBy(k => k));
                        Assert.Equal(45.3, Convert.ToDouble(state[1]["Last"]), 6);
                        Assert.Equal(1200, Convert.ToInt32(state[1]["Volume"]));
                        Assert.Equal("ABB Ltd", state[1]["Name"]);
                        Assert.Equal(251.2, Convert.ToDouble(state[4]["Last"]), 6);
                        Assert.Equal("Roche Holding AG", state[4]["Name"]);
                    }
                    // Aggregation merges the change of the new record into its insert.
                    Assert.Equal(aggregate == 0 ? 2 : 1, types.Count(t => t == UpdateType.Change));
                }
                // Only V1 is checked here: one fill for the initial table and one for the reload.
                if (version == 1)
                    Assert.Equal(2, filled);
                c.Unsubscribe(sub);
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void WrongPasswordFails(int version)
        {
            // Create and Query both run inside the lambda, so the exception may come from the
            // login or from the first query; its message carries the server's text.
            var e = Assert.Throws<RenlefenClientException>(() => RenlefenRequestClient.Create(address(version, false), "demo", "wrong").Query("/snapshot/rt/index/all"));
            Assert.Contains("Invalid user name or password", e.Message);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void UnknownPathRaisesError(int version)
        {
            string error = null;
            using (var c = RenlefenStreamingClient.Create(address(version, false), "demo", "demo"))
            {
                // Keeps the text of the latest OnError call.
                c.OnError += (s, code, text) => error = text;
                c.Connect();
                // Record.Exception catches the outcome instead of failing, so both versions can be
                // compared in the next assert.
                var thrown = Record.Exception(() => c.Get("/snapshot/rt/nothing", AcceptFormat.Table));
                // V2 finishes the request on the error reply; V1 gives up without a field set.
                Assert.Equal(version == 1, thrown != null);
                Assert.Contains("Unknown path: /snapshot/rt/nothing", error);
            }
            // The request client turns the same reply into a RenlefenClientException from Query
            // for both versions.
            using (var c = RenlefenRequestClient.Create(address(version, false), "demo", "demo"))
                Assert.Contains("Unknown path", Assert.Throws<RenlefenClientException>(() => c.Query("/snapshot/rt/nothing")).Message);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ServerGoingAwayIsReported(int version)
        {
            var disconnected = 0;
            using (var c = RenlefenStreamingClient.Create(address(version, false), "demo", "demo"))
            {
                // Incremented with Interlocked because the handler may run on another thread than
                // the test.
                c.OnDisconnected += () => Interlocked.Increment(ref disconnected);
                c.Connect();
                m_server.Stop();
                // The count must become exactly 1; a second report would leave it at 2 and the
                // wait would time out.
                waitFor(() => disconnected == 1);
                Assert.False(c.IsConnected);
            }
        }

        /// <summary>
        /// Each connection gets its own inactivity check (timeout 0: any idle second).
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void InactivityIsDetectedAfterReconnect(int version)
        {
            var timeouts = 0;
            using (var c = RenlefenStreamingClient.Create(address(version, false), "demo", "demo", 1, null))
            {
                // Set after Create but before Connect, so the first connection's check already
                // uses it.
                c.m_inactivityTimeout = 0;
                c.OnError += (s, code, text) =>
                {
                    if (text == "Inactivity timeout")
                        Interlocked.Increment(ref timeouts);
                };
                c.Connect();
                // At least two timeouts are needed, so the check must fire again on the connection
                // that follows the first one; the deadline is 15 s.
                waitFor(() => timeouts >= 2, 15);
            }
        }

        /// <summary>
        /// A peer that takes the login and closes the link without a reply.
        /// </summary>
        [Fact]
        public void V1CommandFailsWhenLinkDrops()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The peer accepts one connection, reads up to 20 bytes of what the client sends first
            // and closes the socket without replying; as a background thread it cannot keep the
            // test process alive.
            new Thread(() =>
            {
                using (var peer = listener.AcceptTcpClient())
                    peer.GetStream().Read(new byte[20], 0, 20);
            }) { IsBackground = true }.Start();
            Exception error = null;
            using (var c = RenlefenStreamingClient.Create("v1:127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ",u", "demo", "demo"))
            {
                // Connect runs on its own thread so a hang shows as a failed Join instead of a
                // blocked test.
                var t = new Thread(() => error = Record.Exception(() => c.Connect())) { IsBackground = true };
                t.Start();
                Assert.True(t.Join(10000), "the login still waits");
                // IsType needs exactly IOException, not a subclass of it.
                Assert.IsType<IOException>(error);
            }
            listener.Stop();
        }

        /// <summary>
        /// Replies cut in 100-byte chunks sent as one group, or with a long head before the body.
        /// </summary>
        [Theory]
        [InlineData(100, 0)]
        [InlineData(0, 100)]
        public void V1ReadsWholeReplies(int groupChunk, int headLength)
        {
            // 100 makes the server cut each V1 reply into 100-byte chunks sent as one group; 0
            // leaves it off.
            m_server.V1GroupChunk = groupChunk;
            // Example: headLength 100 gives a 108-character line, "note: " plus 100 x plus CRLF,
            // ahead of the reply's body; 0 sends no extra line.
            m_server.V1HeadLines = headLength == 0 ? "" : "note: " + new string('x', headLength) + "\r\n";
            using (var c = RenlefenRequestClient.Create(address(1, false), "demo", "demo"))
            {
                var t = c.Query(Stocks).Tables[0];
                Assert.Equal(10, t.Columns.Count);
                Assert.Equal(new[] { "ABBN", "NESN", "UBSG" }, t.Rows.Cast<DataRow>().Select(r => (string)r["Id"]));
                // The last column of the last row shows that the reply was read to its end.
                Assert.Equal("CH0244767585", t.Rows[2]["Isin"]);
            }
        }

        [Fact]
        public void V2DifferenceTableReachesThrottledSubscription()
        {
            // Makes the server send V2 difference tables, here to a subscription throttled with
            // 400.
            m_server.V2DiffTables = true;
            var initial = new List<string>();
            using (var c = RenlefenStreamingClient.Create(address(2, false), "demo", "demo"))
            {
                c.OnRecordUpdate += (s, updates) =>
                {
                    lock (initial)
                        initial.AddRange(updates.Where(u => u.UpdateType == UpdateType.Initial).Select(u => u.Key));
                };
                c.Connect();
                Subscription sub;
                c.Subscribe("/snapshot/rt/index/all", 400, out sub);
                // Checked right after Subscribe returns: both initial records, in this order and
                // with no repeats, must already have arrived.
                lock (initial)
                    Assert.Equal(new[] { "SMI", "SPI" }, initial);
            }
        }

        /// <summary>
        /// Mantissa 12 with exponent 18: 1.2e19 lies beyond the long range.
        /// </summary>
        [Fact]
        public void V2NumbersWithLargeExponents()
        {
            var w = new EncodingBuffer(20);
            // The pair mantissa 12, exponent 18 is written twice, once for GetDouble and once for
            // GetDecimal.
            for (var i = 0; i < 2; i++)
            {
                w.AddUInt64(12);
                w.AddUInt64(18);
            }
            var r = new EncodingBuffer();
            r.Init(w.Buffer, w.Length);
            double d;
            bool isnull;
            r.GetDouble(out d, out isnull);
            // 12 times 10 to the 18 is 1.2e19, above long.MaxValue of about 9.22e18, yet the
            // double result is exact.
            Assert.Equal(1.2e19, d);
            // The same pair read as decimal must throw OverflowException rather than return a
            // number.
            Assert.Throws<OverflowException>(() => r.GetDecimal(out isnull));
        }

        /// <summary>
        /// Eight threads take 1000 ids each from a fresh table, which grows 31 times meanwhile.
        /// </summary>
        [Fact]
        public void V2MessageIdsStayUniqueWhileTheTableGrows()
        {
            // Forty rounds repeat the race to make a lost or doubled id likely to show.
            for (var round = 0; round < 40; round++)
            {
                // A fresh table every round, so its growth happens while the threads take ids.
                var ids = new EncodingId();
                var taken = new List<int>[8];
                // Select gives each lambda its own k, so every thread fills only its own slot of
                // taken.
                var threads = Enumerable.Range(0, 8).Select(k => new Thread(() => taken[k] = Enumerable.Range(0, 1000).Select(i => ids.GetId()).ToList())).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                // 8 threads times 1000 ids give 8000, so any id handed out twice lowers the
                // distinct count.
                Assert.Equal(8000, taken.SelectMany(l => l).Distinct().Count());
            }
        }

        [Fact]
        public void V1ReconnectResubscribes()
        {
            var filled = 0;
            using (var c = RenlefenStreamingClient.Create(address(1, false), "demo", "demo", 1, null))
            {
                c.OnTableFilled += s => Interlocked.Increment(ref filled);
                c.Connect();
                Subscription sub;
                c.Subscribe("/snapshot/rt/index/all", out sub);
                // Subscribe returns only after the initial table was filled.
                Assert.Equal(1, filled);
                m_server.Stop();
                Thread.Sleep(200);
                // The plain listener is started again on the same port, so the client's address
                // still points at it.
                m_server.Start(m_port, false);
                // A second fill shows that the client reconnected and subscribed again on its own.
                waitFor(() => filled == 2);
                Assert.True(c.IsConnected);
            }
        }
    }
}
