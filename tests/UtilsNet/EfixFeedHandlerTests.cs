/*
 * Tests the EFIX feed handler against a loopback TcpListener that plays the server. Both sides use
 * the same framing: a "65520=<length>" header ended by byte 1, then a UTF-8 body of tag=value
 * pairs, each ended by byte 1. Connect builds the handler, routes its status changes into a
 * BlockingCollection and logs on, and the test then reads the logon message the handler sends.
 * Feed callbacks also feed a BlockingCollection. Take waits for each item in turn, so the asserts
 * also check the order in which events arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Dranono.Utils4;
using Xunit;

namespace Tests.UtilsNet
{
	/// <summary>The test plays the EFIX server on a loopback TcpListener.</summary>
	public class EfixFeedHandlerTests
	{
		/// <summary>
		/// The header carries the body's UTF-8 byte count, not its character count, so a body with
		/// non-ASCII text still frames correctly.
		/// </summary>
		static void Send(Stream s, string body)
		{
			byte[] b = Encoding.UTF8.GetBytes(body);
			byte[] head = Encoding.ASCII.GetBytes("65520=" + b.Length + "\u0001");
			s.Write(head, 0, head.Length);
			s.Write(b, 0, b.Length);
		}

		static string ReadMessage(Stream s)
		{
			StringBuilder head = new StringBuilder();
			// Collects header bytes up to the byte 1 terminator, asserting each read is not -1 so
			// that a closed stream fails the test.
			for (int c; (c = s.ReadByte()) != 1; head.Append((char)c)) Assert.NotEqual(-1, c);
			Assert.StartsWith("65520=", head.ToString());
			// The digits after "65520=" give the body length; for example, "65520=12" followed by
			// byte 1 asks for a 12-byte body.
			byte[] body = new byte[int.Parse(head.ToString().Substring(6))];
			// Read may return fewer bytes than asked, so this keeps reading until the body is
			// full.
			for (int n = 0; n < body.Length; ) n += s.Read(body, n, body.Length - n);
			return Encoding.UTF8.GetString(body);
		}

		static T Take<T>(BlockingCollection<T> c)
		{
			T t;
			// A five-second timeout per item fails with "nothing came" instead of blocking the
			// test.
			Assert.True(c.TryTake(out t, 5000), "nothing came");
			return t;
		}

		static EfixFeedHandler Connect(object owner, TcpListener peer, BlockingCollection<EfixFeedHandler.EfixStatus> status, string user)
		{
			EfixFeedHandler efix = new EfixFeedHandler(NetPeers.NewLogger(owner));
			// The status handler is attached before connect, so a status raised as soon as the
			// link comes up is not missed.
			efix.ConnectionStatusChanged += s => status.Add(s);
			efix.connect("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, user, "pw");
			return efix;
		}

		[Fact]
		public void LogsOnAndDeliversQuotesTradesAndFragmentedNews()
		{
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			BlockingCollection<EfixFeedHandler.EfixStatus> status = new BlockingCollection<EfixFeedHandler.EfixStatus>();
			BlockingCollection<object[]> events = new BlockingCollection<object[]>();
			using (EfixFeedHandler efix = Connect(this, peer, status, "jörg"))
			using (TcpClient conn = peer.AcceptTcpClient())
			{
				// Handlers are attached before any update is sent, so every event pushed below is
				// captured.
				efix.FieldUpdated += (id, name, value) => events.Add(new object[] { id, name, value });
				efix.TradeUpdated += (id, time, price, qty, buyer, seller, note) => events.Add(new object[] { id, time, price, qty, buyer, seller, note });
				// News events keep only the parts asserted below, with the ids joined by commas.
				efix.NewsUpdated += (time, source, flash, header, sig, ids, text) => events.Add(new object[] { source, header, sig, string.Join(",", ids), text });
				Stream s = conn.GetStream();
				// The length counts UTF-8 bytes, so the non-ASCII user name keeps the framing.
				Assert.Equal("65521=2\u000165517=jörg\u000165518=pw\u000165534=0\u000165535=0\u0001", ReadMessage(s));

				Send(s, "65521=0\u0001");
				Assert.Equal(EfixFeedHandler.EfixStatus.Connected, Take(status));

				Send(s, "65521=7\u000165515=ERIC B\u000110=12.5\u000177=Ericsson\u000128=2024-05-17\u0001");
				Assert.Equal(new object[] { "ERIC B", "LASTPRICE", 12.5f }, Take(events));
				Assert.Equal(new object[] { "ERIC B", "SHORTNAME", "Ericsson" }, Take(events));
				// A date-only field is read as UTC midnight and is expected back in local time.
				Assert.Equal(new object[] { "ERIC B", "DIVIDENDDATE", new DateTime(2024, 5, 17, 0, 0, 0, DateTimeKind.Utc).ToLocalTime() }, Take(events));
				// A TIME event follows the fields of the message, and only its name is checked.
				Assert.Equal("TIME", Take(events)[1]);

				Send(s, "65521=5\u000165515=ERIC B\u000140=2024-05-17 09:30:00\u000134=12.25\u000136=300\u000137=NDA\u000138=SEB\u000141=odd lot\u0001");
				// The trade time is likewise read as UTC and compared in local time, and price and
				// quantity come back as floats.
				Assert.Equal(new object[] { "ERIC B", new DateTime(2024, 5, 17, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), 12.25f, 300f, "NDA", "SEB", "odd lot" }, Take(events));

				// News comes in two fragments that share source, date, time and the 65529 value.
				// 65536=N marks the first one, and only the part with Y yields an event.
				Send(s, "65521=9\u000165530=2024-05-17\u000165522=10:00:00\u000165531=Profit warning (1)\u000165528=DJ\u000165515=ERIC B\u000165529=1234\u000165536=N\u000165533=Part one. \u0001");
				Send(s, "65521=9\u000165530=2024-05-17\u000165522=10:00:00\u000165531=Profit warning (2)\u000165528=DJ\u000165515=ERIC B\u000165529=1234\u000165536=Y\u000165533=Part two.\u0001");
				// The one expected event joins both texts and drops the "(1)"/"(2)" suffix from
				// the header. Its signature joins the source DJ, the date 20240517 and 1234 as
				// eight hex digits, 000004D2.
				Assert.Equal(new object[] { "DJ", "Profit warning", "DJ20240517000004D2", "ERIC B", "Part one. Part two." }, Take(events));

				Send(s, "65521=3\u000165533=bye\u0001");
				Assert.Equal(EfixFeedHandler.EfixStatus.Disconnected, Take(status));
			}
			peer.Stop();
		}

		[Fact]
		public void ReportsADroppedConnection()
		{
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			BlockingCollection<EfixFeedHandler.EfixStatus> status = new BlockingCollection<EfixFeedHandler.EfixStatus>();
			using (EfixFeedHandler efix = Connect(this, peer, status, "user"))
			{
				// Leaving this block closes the server side of the connection, which is the drop
				// the handler must report.
				using (TcpClient conn = peer.AcceptTcpClient())
				{
					ReadMessage(conn.GetStream());
					Send(conn.GetStream(), "65521=0\u0001");
					Assert.Equal(EfixFeedHandler.EfixStatus.Connected, Take(status));
				}
				// No logout message is sent here, so Disconnected must come from the closed socket
				// alone.
				Assert.Equal(EfixFeedHandler.EfixStatus.Disconnected, Take(status));
			}
			peer.Stop();
		}

		[Fact]
		public void ReportsOrderbookSidesAndValuesHoldingEqualsSigns()
		{
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			BlockingCollection<EfixFeedHandler.EfixStatus> status = new BlockingCollection<EfixFeedHandler.EfixStatus>();
			BlockingCollection<object[]> events = new BlockingCollection<object[]>();
			using (EfixFeedHandler efix = Connect(this, peer, status, "user"))
			using (TcpClient conn = peer.AcceptTcpClient())
			{
				efix.FieldUpdated += (id, name, value) => events.Add(new object[] { id, name, value });
				efix.OrderbookFieldUpdated += (id, buy, level, name, value) => events.Add(new object[] { id, buy, level, name, value });
				Stream s = conn.GetStream();
				// The logon is read and discarded, and no 65521=0 answer is sent, yet the updates
				// below must still be reported.
				ReadMessage(s);
				// Fields 2 and 5 are the sell side, 0 and 4 the buy side.
				Send(s, "65521=4\u000165515=ERIC B\u00018=1\u00012=12.5\u00015=300\u0001");
				// 8=1 sets the book level, so both values are reported for level 1 on the sell
				// side (false).
				Assert.Equal(new object[] { "ERIC B", false, 1, "PRICE", 12.5f }, Take(events));
				Assert.Equal(new object[] { "ERIC B", false, 1, "QUANTITY", 300f }, Take(events));
				// Each orderbook message ends with a TIME event, and only its name is checked.
				Assert.Equal("TIME", Take(events)[3]);
				Send(s, "65521=4\u000165515=ERIC B\u00018=2\u00010=12.25\u00014=100\u0001");
				Assert.Equal(new object[] { "ERIC B", true, 2, "PRICE", 12.25f }, Take(events));
				Assert.Equal(new object[] { "ERIC B", true, 2, "QUANTITY", 100f }, Take(events));
				Assert.Equal("TIME", Take(events)[3]);

				// A value keeps everything after the first '=', so "Ericsson B=A" is not cut at
				// its own '='.
				Send(s, "65521=7\u000165515=ERIC B\u000177=Ericsson B=A\u0001");
				Assert.Equal(new object[] { "ERIC B", "SHORTNAME", "Ericsson B=A" }, Take(events));
			}
			peer.Stop();
		}

		[Fact]
		public void RetriesWhenTheServerIsDownAtTheFirstConnect()
		{
			int port = NetPeers.FreePort();
			EfixFeedHandler efix = new EfixFeedHandler(NetPeers.NewLogger(this));
			// The reconnect interval is private, so reflection sets it to 1 to bring the retry
			// well inside the 10-second wait below.
			typeof(EfixFeedHandler).GetField("m_reconnectInterval", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(efix, 1);
			// Nothing listens on the port yet, so this first attempt fails and only a retry can
			// reach the listener started next.
			efix.connect("127.0.0.1", port, "user", "pw");
			TcpListener peer = new TcpListener(IPAddress.Loopback, port);
			peer.Start();
			using (efix)
			{
				Task<TcpClient> accept = peer.AcceptTcpClientAsync();
				Assert.True(accept.Wait(10000), "no reconnect");
				using (TcpClient conn = accept.Result)
					Assert.StartsWith("65521=2\u000165517=user\u0001", ReadMessage(conn.GetStream()));
			}
			peer.Stop();
		}
	}
}
