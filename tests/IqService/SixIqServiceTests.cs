/*
 * Runs SIXIQ queries against a local IQ service and checks column types, sorting, limits, login
 * and status errors, ticket renewal, result caching and multi-query merging. start finds a free
 * loopback port, starts the service on it with the data files beside the tests, and returns the
 * service so a using block can end it; the SIXIQ instance comes back through out.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IqService;
using Six.Utils.IQ;
using Xunit;

namespace Tests.IqService
{
	/// <summary>
	/// SIXIQ against the IQ web service stand-in. Each test starts its own service on a free port, so
	/// SIXIQ's static ticket and result caches (keyed by URL) don't carry over between tests.
	/// </summary>
	public class SixIqServiceTests
	{
		private static IqServer start(out SIXIQ iq, string password = "demo123") {
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			var server = new IqServer(Path.Combine(dir, "iqdata.tsv"), Path.Combine(dir, "IqService.ini"));
			server.Start(port);
			iq = new SIXIQ("demo", password, "http://127.0.0.1:" + port + "/passport", "http://127.0.0.1:" + port + "/sixiq");
			return server;
		}

		[Fact]
		public void QueryReturnsTypedRowsWithLimitAndSort() {
			SIXIQ iq;
			using (start(out iq)) {
				// The arguments are the query, the fields, a limit of 2, and a sort by A
				// ascending. DAVO, whose A is empty, sorts before EIGR, whose A is 16.95.
				var t = iq.Query("InsTy:Share Ccy:CHF", "Id,Nm,A,MatDt,Tm", 2, "A", "asc").Tables[0];
				Assert.Equal(typeof(string), t.Columns["Nm"].DataType);
				Assert.Equal(typeof(double), t.Columns["A"].DataType);
				Assert.Equal(typeof(DateTime), t.Columns["Tm"].DataType);
				Assert.Equal(new[] { "DAVO", "EIGR" }, t.Rows.Cast<DataRow>().Select(r => (string)r["Id"]));
				Assert.Equal(DBNull.Value, t.Rows[0]["A"]);
				Assert.Equal(16.95, t.Rows[1]["A"]);
				Assert.Equal(DBNull.Value, t.Rows[1]["MatDt"]);
				Assert.Equal(new DateTime(2026, 12, 11, 17, 29, 58), t.Rows[1]["Tm"]);
			}
		}

		[Fact]
		public void WrongPasswordFailsTheLogin() {
			SIXIQ iq;
			using (start(out iq, "wrong")) {
				var ex = Assert.Throws<IQException>(() => iq.Query("Id:ALPT", "Id", 0, "", ""));
				Assert.Equal(401, ex.Code);
				// A refused login throws code 401, with the message prefixed by Login.
				Assert.StartsWith("Login: ", ex.Message);
			}
		}

		[Fact]
		public void BadQueryThrowsTheServiceStatus() {
			SIXIQ iq;
			using (start(out iq)) {
				var ex = Assert.Throws<IQException>(() => iq.Query("Nope:1", "Id", 0, "", ""));
				// A query on an unknown field gets the service's 400 as the exception code.
				Assert.Equal(400, ex.Code);
			}
		}

		[Fact]
		public void DroppedTicketLogsInAgain() {
			SIXIQ iq;
			using (var server = start(out iq)) {
				// Tickets last one second. After 1.2 seconds the second query needs a new login,
				// and its URL differs from the first one.
				server.TicketLifetime = TimeSpan.FromSeconds(1);
				iq.Query("Id:ALPT", "Id", 0, "", "");
				var firstUrl = iq.LastQueryUrl;
				Thread.Sleep(1200);
				var t = iq.Query("Id:ALPT", "Id", 0, "", "").Tables[0];
				Assert.Equal("ALPT", t.Rows[0]["Id"]);
				Assert.NotEqual(firstUrl, iq.LastQueryUrl);
			}
		}

		[Fact]
		public void CachedResultUntilItExpires() {
			SIXIQ iq;
			using (start(out iq)) {
				// The last argument, 1, is the cache time. A second call within it is served from
				// the cache with no XML; after 1.1 seconds the result has expired and is fetched
				// again.
				iq.Query("Mkt:XSWX", "*", 0, "", "", 1);
				Assert.False(iq.Cached);
				var ds = iq.Query("Mkt:XSWX", "*", 0, "", "", 1);
				Assert.True(iq.Cached);
				Assert.Null(iq.LastQueryXml);
				Assert.Equal(6, ds.Tables[0].Rows.Count);
				Assert.True(iq.CacheHitRatio > 0);
				Thread.Sleep(1100);
				iq.Query("Mkt:XSWX", "*", 0, "", "", 1);
				Assert.False(iq.Cached);
				Assert.NotNull(iq.LastQueryXml);
			}
		}

		[Fact]
		public void MultiQueryMergesSortsAndTrims() {
			SIXIQ iq;
			using (start(out iq)) {
				// Both queries run, and their rows are merged, sorted by A descending and cut to
				// 3.
				var t = iq.Query(new[] { "Mkt:XSWX InsTy:Share", "Mkt:XSTO InsTy:Share" }, "Id,A", 3, "A", "desc", 0).Tables[0];
				Assert.Equal(new[] { "FJRD", "BERG", "HAVS" }, t.Rows.Cast<DataRow>().Select(r => (string)r["Id"]));
			}
		}
	}
}
