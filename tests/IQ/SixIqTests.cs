using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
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
			using (var ms = new MemoryStream()) {
				using (var gz = new GZipStream(ms, CompressionMode.Compress))
					new BinaryFormatter().Serialize(gz, tickets);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		static object Ticket(string user, DateTime validTime)
		{
			Type t = typeof(SIXIQ).Assembly.GetType("Six.Utils.IQ.SIXIQTicket");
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
				SIXIQ.TicketCacheBackup = null;
				Assert.Equal(0, SIXIQ.TicketCache.Tables[0].Rows.Count);

				SIXIQ.TicketCacheBackup = again;
				var rows = SIXIQ.TicketCache.Tables[0].Rows;
				Assert.Equal(1, rows.Count);
				Assert.Equal("anna", rows[0]["Username"]);
				Assert.Equal("T-anna", rows[0]["Ticket"]);
			} finally {
				SIXIQ.TicketCacheBackup = null;
			}
		}

		[Serializable]
		public class Foreign { public string x = "y"; }

		[Fact]
		public void TicketCacheBackupRefusesForeignTypes()
		{
			var foreign = new Dictionary<string, Foreign> { { "a", new Foreign() } };
			Assert.Throws<SerializationException>(() => SIXIQ.TicketCacheBackup = Backup(foreign));
		}
	}
}
