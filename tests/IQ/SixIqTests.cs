/*
 * Tests SIXIQ's static ticket cache: its Base64 backup, reads made while tickets are dropped, and
 * the types a backup may hold. Backup builds such a backup from any dictionary, and Ticket builds
 * entries of the internal SIXIQTicket type by reflection. The first two tests reset
 * TicketCacheBackup to null at the end, so the shared cache starts empty for later tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using IqService;
using Six.Utils.IQ;
using Xunit;

namespace Tests.IQ
{
	// SIXIQ's ticket and result caches are static: tests that touch them share one collection.
	[Collection("SIXIQ")]
	public class SixIqTests
	{
		static string Backup(IDictionary tickets)
		{
			// BinaryFormatter output is gzipped and then Base64-encoded. The GZipStream is
			// disposed before ToArray so its last block is flushed into the memory stream.
			using (var ms = new MemoryStream()) {
				using (var gz = new GZipStream(ms, CompressionMode.Compress))
					new BinaryFormatter().Serialize(gz, tickets);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		static object Ticket(string user, DateTime validTime)
		{
			Type t = typeof(SIXIQ).Assembly.GetType("Six.Utils.IQ.SIXIQTicket");
			// Passing true allows a non-public constructor; the fields are then set by name.
			object o = Activator.CreateInstance(t, true);
			t.GetField("username").SetValue(o, user);
			t.GetField("ticket").SetValue(o, "T-" + user);
			t.GetField("validTime").SetValue(o, validTime);
			return o;
		}

		[Fact]
		public void TicketCacheBackupRoundTripsAndDropsExpiredTickets()
		{
			Type t = typeof(SIXIQ).Assembly.GetType("Six.Utils.IQ.SIXIQTicket");
			var tickets = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), t));
			tickets["a"] = Ticket("anna", DateTime.Now.AddHours(1));
			tickets["b"] = Ticket("bert", DateTime.Now.AddHours(-1));
			try {
				SIXIQ.TicketCacheBackup = Backup(tickets);
				string again = SIXIQ.TicketCacheBackup;
				// Setting null empties the cache, as shown by a table with no rows.
				SIXIQ.TicketCacheBackup = null;
				Assert.Equal(0, SIXIQ.TicketCache.Tables[0].Rows.Count);

				// Restoring keeps only anna's ticket, which is valid for another hour. bert's
				// ticket expired an hour ago and is dropped.
				SIXIQ.TicketCacheBackup = again;
				var rows = SIXIQ.TicketCache.Tables[0].Rows;
				Assert.Equal(1, rows.Count);
				Assert.Equal("anna", rows[0]["Username"]);
				Assert.Equal("T-anna", rows[0]["Ticket"]);
			} finally {
				SIXIQ.TicketCacheBackup = null;
			}
		}

		[Fact]
		public void RefusedTicketsDropWhileTheTicketCacheIsRead()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			var stop = new ManualResetEvent(false);
			Exception failure = null;
			// The reader reads TicketCache in a loop. Any exception there is kept in failure,
			// because an assertion on this thread would not fail the test.
			var reader = new Thread(() => {
				try {
					while (!stop.WaitOne(0))
						Assert.NotNull(SIXIQ.TicketCache);
				} catch (Exception ex) {
					failure = ex;
				}
			});
			using (var server = new IqServer(Path.Combine(dir, "iqdata.tsv"), Path.Combine(dir, "IqService.ini"))) {
				server.TicketLifetime = TimeSpan.Zero; // every query answers 403 and drops the ticket
				server.Start(port);
				var iq = new SIXIQ("demo", "demo123", "http://127.0.0.1:" + port + "/passport", "http://127.0.0.1:" + port + "/sixiq");
				reader.Start();
				try {
					// Up to 100 queries are sent, each answered with 403; the loop stops early
					// once the reader has failed.
					for (int i = 0; i < 100 && failure == null; i++)
						Assert.Equal(403, Assert.Throws<IQException>(() => iq.Query("Id:ALPT", "Id", 0, "", "")).Code);
				} finally {
					stop.Set();
					reader.Join();
					// The static cache is reset here so later tests start with it empty.
					SIXIQ.TicketCacheBackup = null;
				}
			}
			Assert.Null(failure);
		}

		[Serializable]
		public class Foreign { public string x = "y"; }

		[Fact]
		public void TicketCacheBackupRefusesForeignTypes()
		{
			var foreign = new Dictionary<string, Foreign> { { "a", new Foreign() } };
			// A dictionary whose values are not tickets is refused with SerializationException
			// when restored.
			Assert.Throws<SerializationException>(() => SIXIQ.TicketCacheBackup = Backup(foreign));
		}
	}
}
