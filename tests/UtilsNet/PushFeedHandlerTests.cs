/*
 * Tests the HTTP push feed handler against PushPeer, an HttpListener on a free loopback port.
 * PushPeer answers each request by its "data" query value: logon, feed start or long poll. Every
 * data string is queued in Requests for the test to check. A long poll waits up to 200 ms for a
 * body the test put in PollReplies. The test builds binary packets with Packet and the field
 * writers, then takes the handler's events in order, and a server error packet drives the handler
 * through a fresh logon.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Dranono.Utils4;
using Xunit;

namespace Tests.UtilsNet
{
	/// <summary>The test plays the push server: logon (cmd=1), feed start (cmd=90) and long polls (dat=1).</summary>
	sealed class PushPeer : IDisposable
	{
		readonly HttpListener m_http = new HttpListener();
		public readonly string Url;
		public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
		public readonly BlockingCollection<byte[]> PollReplies = new BlockingCollection<byte[]>();
		/// <summary>
		/// m_polling counts polls being answered at this moment, and m_maxPolling keeps its peak,
		/// which shows whether two polls were ever open at once.
		/// </summary>
		int m_polling, m_maxPolling;

		public PushPeer()
		{
			Url = string.Format("http://127.0.0.1:{0}/push/", NetPeers.FreePort());
			m_http.Prefixes.Add(Url);
			m_http.Start();
			// Each request is answered on a pool thread, so a waiting long poll doesn't hold up
			// other requests. The accept loop ends when Dispose closes the listener and GetContext
			// throws.
			new Thread(() => { try { for (; ; ) { HttpListenerContext c = m_http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c)); } } catch (Exception) { } }) { IsBackground = true }.Start();
		}

		public int MaxConcurrentPolls { get { return m_maxPolling; } }

		void Answer(HttpListenerContext c)
		{
			string data = c.Request.QueryString["data"];
			Requests.Add(data);
			byte[] reply = null;
			// The logon reply carries 77, which the test expects the client to echo as snr=77 in
			// its later requests.
			if (data.StartsWith("cmd=1&"))
				reply = Packet(99, w => { w.Write((byte)0); w.Write(77); Str(w, "push1"); });
			else if (data.StartsWith("dat=0&"))
				reply = Packet(99, w => w.Write((byte)0));
			else
			{
				int now = Interlocked.Increment(ref m_polling);
				if (now > m_maxPolling) m_maxPolling = now;
				// With nothing queued within 200 ms, the poll is answered without a packet.
				PollReplies.TryTake(out reply, 200);
				Interlocked.Decrement(ref m_polling);
			}
			// Every reply body starts with 54 zero bytes, and packets, if any, follow from offset
			// 54.
			byte[] body = new byte[54 + (reply == null ? 0 : reply.Length)];
			if (reply != null) reply.CopyTo(body, 54);
			c.Response.ContentLength64 = body.Length;
			c.Response.OutputStream.Write(body, 0, body.Length);
			c.Response.Close();
		}

		public static void Str(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
		public static void Str256(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write((byte)b.Length); w.Write(b); }
		/// <summary>
		/// A string field is an int16 field id, type byte 1, an int16 byte length and then the
		/// UTF-8 bytes. TimeField uses type 3 and int32 Unix seconds instead.
		/// </summary>
		public static void StrField(BinaryWriter w, short f, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(f); w.Write((byte)1); w.Write((short)b.Length); w.Write(b); }
		public static void TimeField(BinaryWriter w, short f, int unixSeconds) { w.Write(f); w.Write((byte)3); w.Write(unixSeconds); }

		/// <summary>One packet: int32 size, command byte, body.</summary>
		public static byte[] Packet(byte cmd, Action<BinaryWriter> body)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(0);
			w.Write(cmd);
			body(w);
			w.Seek(0, SeekOrigin.Begin);
			// The size excludes its own four bytes and overwrites the zero placeholder, so
			// Packet(99, one byte 0) is 6 bytes long and stores size 2.
			w.Write((int)ms.Length - 4);
			return ms.ToArray();
		}

		public string Next()
		{
			string data;
			Assert.True(Requests.TryTake(out data, 15000), "the client sent nothing");
			return data;
		}

		public void Dispose() { m_http.Close(); }
	}

	public class PushFeedHandlerTests
	{
		static T Take<T>(BlockingCollection<T> c)
		{
			T t;
			Assert.True(c.TryTake(out t, 5000), "nothing came");
			return t;
		}

		[Fact]
		public void LogsOnPollsDeliversUpdatesAndReconnectsWithOneReceiveThread()
		{
			using (PushPeer peer = new PushPeer())
			using (PushFeedHandler push = new PushFeedHandler(NetPeers.NewLogger(this)))
			{
				BlockingCollection<object[]> events = new BlockingCollection<object[]>();
				push.FieldUpdated += (id, name, value) => events.Add(new object[] { id, name, value });
				push.TradeUpdated += (id, time, price, qty, buyer, seller, note) => events.Add(new object[] { id, time, price, qty, buyer, seller, note });
				push.NewsUpdated += (time, source, flash, header, sig) => events.Add(new object[] { time, source, flash, header, sig });

				Assert.True(push.Connect(peer.Url, "srv1", "feedsvc", "secret"));
				string logon = peer.Next();
				Assert.StartsWith("cmd=1&VAL=CO$TICK", logon);
				Assert.Contains("service%3dfeedsvc", logon);
				Assert.Contains("tkt%3d", logon);
				Assert.StartsWith("dat=0&snr=77&cmd=90&", peer.Next());
				Assert.StartsWith("dat=1&snr=77&", peer.Next());

				MemoryStream feed = new MemoryStream();
				// Packet 101 maps field ids to names, and "NAME,x" is expected as NAME. The second
				// 103 packet has an empty id and is expected under "ERIC B" from the update before
				// it.
				foreach (byte[] p in new[] {
					PushPeer.Packet(101, w => PushPeer.Str(w, "0010LAST\n0011NAME,x\n0012TIME\n0013QTY\n0014BUYER\n0015SELLER\n0016NOTE\n0017SOURCE\n0018FLASH\n0019HEADER\n0020SIG\n")),
					PushPeer.Packet(103, w => { PushPeer.Str256(w, "ERIC B"); w.Write((byte)0); w.Write((short)10); w.Write((byte)2); w.Write(12.5f); }),
					PushPeer.Packet(103, w => { PushPeer.Str256(w, ""); w.Write((byte)0); PushPeer.StrField(w, 11, "Ericsson"); }),
					PushPeer.Packet(109, w => { PushPeer.Str256(w, "ERIC B"); PushPeer.Str256(w, ""); w.Write(new byte[3]);
						// TimeField 12 with 86400 seconds is expected as 1970-01-02 UTC, and
						// fields 10 and 13 are written as type 2 floats.
						PushPeer.TimeField(w, 12, 86400); w.Write((short)10); w.Write((byte)2); w.Write(12.25f); w.Write((short)13); w.Write((byte)2); w.Write(300f);
						PushPeer.StrField(w, 14, "NDA"); PushPeer.StrField(w, 15, "SEB"); PushPeer.StrField(w, 16, "odd lot"); }),
					PushPeer.Packet(108, w => { PushPeer.Str256(w, "n1"); w.Write((byte)0); PushPeer.TimeField(w, 12, 3600);
						// Field 18, a type 4 int of 1, is expected as flash true, and 3600 seconds
						// become 01:00 UTC.
						PushPeer.StrField(w, 17, "DJ"); w.Write((short)18); w.Write((byte)4); w.Write(1); PushPeer.StrField(w, 19, "Profit warning"); PushPeer.StrField(w, 20, "DJ1"); }) })
					feed.Write(p, 0, p.Length);
				// All five packets go back in one poll reply, so the handler must split them by
				// their size fields.
				peer.PollReplies.Add(feed.ToArray());

				Assert.Equal(new object[] { "ERIC B", "LAST", 12.5f }, Take(events));
				Assert.Equal(new object[] { "ERIC B", "NAME", "Ericsson" }, Take(events));
				Assert.Equal(new object[] { "ERIC B", new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), 12.25f, 300f, "NDA", "SEB", "odd lot" }, Take(events));
				Assert.Equal(new object[] { new DateTime(1970, 1, 1, 1, 0, 0, DateTimeKind.Utc), "DJ", true, "Profit warning", "DJ1" }, Take(events));

				// A server error makes the receive thread log on again after its 10-second pause.
				peer.PollReplies.Add(PushPeer.Packet(99, w => w.Write((byte)4)));
				string data;
				// Skips any polls sent before the error took effect, up to the new logon.
				while (!(data = peer.Next()).StartsWith("cmd=1&")) { }
				Assert.StartsWith("dat=0&", peer.Next());
				for (int i = 0; i < 5; i++)
					Assert.StartsWith("dat=1&", peer.Next());
				// A second receive thread after the reconnect would show up as two polls being
				// answered at once.
				Assert.Equal(1, peer.MaxConcurrentPolls);
			}
		}
	}
}
