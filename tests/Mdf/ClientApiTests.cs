/*
 * Tests Galrenor.ClientAPI sessions, requests and message fields against a local MDF server. Open
 * does the same setup for every session and blocks until the OpenResult callback reports. Request
 * attaches a handler that queues each reply into a BlockingCollection, and Next takes the replies
 * in arrival order with a 10-second limit. A trigger request thus yields StartOfFile, one record
 * per row, EndOfFile and then updates, which the tests read one by one. The last test uses an
 * admin session to find the open session and query its attributes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Galrenor.ClientAPI;
using Xunit;

namespace Tests.Mdf
{
	// Galrenor.ClientAPI over the TK_NETInterfaces stand-in (data: mdfdata/ beside the library),
	// called the way BraroNex's MdfGridUpdater calls it.
	public class ClientApiTests
	{
		static ClientSession Open(string user, string password, out int result, out string error)
		{
			// Thread access is initialized before each session is made. The open is asynchronous,
			// so OpenResult sets an event, and the result and error travel out through locals.
			ClientSession.InitializeThreadAccess();
			var s = new ClientSession();
			int res = 0;
			string err = null;
			var done = new ManualResetEvent(false);
			s.Fimslist = "127.0.0.1";
			s.OpenResult += (r, e) => { res = r; err = e; done.Set(); };
			s.DataDelivery = "ClientRequest.RequestReply";
			s.SetBackgroundMode();
			// Open returns before the result arrives; the wait allows 10 seconds before the test
			// fails.
			s.Open(user, password, "FIMS API", 60);
			Assert.True(done.WaitOne(10000));
			result = res;
			error = err;
			return s;
		}

		static ClientSession Open()
		{
			int res;
			string err;
			var s = Open("demo", "demo123", out res, out err);
			Assert.Equal((int)ESessionStatus.Ok, res);
			return s;
		}

		/// <summary>
		/// One reply as passed to RequestReply: the request name, the message type and the message
		/// data.
		/// </summary>
		class Reply { public string Name; public short Type; public MessageData Data; }

		static ClientRequest Request(string name, string sql, BlockingCollection<Reply> replies)
		{
			var r = new ClientRequest { Name = name, Sql = sql };
			r.RequestReply += (n, t, d) => replies.Add(new Reply { Name = n, Type = t, Data = d });
			return r;
		}

		static Reply Next(BlockingCollection<Reply> replies)
		{
			Reply r;
			// TryTake waits up to 10 seconds, so a missing reply fails with no reply instead of
			// hanging.
			Assert.True(replies.TryTake(out r, 10000), "no reply");
			return r;
		}

		[Fact]
		public void OpenFailsOnWrongPassword()
		{
			int res;
			string err;
			using (Open("demo", "wrong", out res, out err))
			{
				Assert.Equal((int)OPEN_RESULTS.OR_LOGIN_FAILED, res);
				Assert.Contains("Login failed", err);
			}
		}

		[Fact]
		public void TriggerYieldsTypedRecordsThenUpdate()
		{
			var replies = new BlockingCollection<Reply>();
			using (var s = Open())
			using (var r = Request("Utrig", "create trigger on EQUITY for update as hit", replies))
			{
				// A return of 0 means the request was accepted; its replies then arrive through
				// the handler.
				Assert.Equal(0, s.SendRequest(r));
				Assert.Equal((short)EMessageType.StartOfFile, Next(replies).Type);
				var first = Next(replies);
				Assert.Equal("Utrig", first.Name);
				Assert.Equal((short)EMessageType.RecordUpdate, first.Type);
				var d = first.Data;
				Assert.Equal("ABBN", d.GetFieldAsStringByID((short)FIDS.AckKey1));
				var types = new Dictionary<short, short>();
				// Field ids are mapped to their data types: 7001 is Double, 7003 is INT64 and 7005
				// is Null.
				for (int i = 0; i < d.NumFields; i++)
				{
					var f = d.GetField(i);
					types[f.Id] = f.DataType;
				}
				Assert.Equal((short)EMessageFieldType.Double, types[7001]);
				Assert.Equal((short)EMessageFieldType.INT64, types[7003]);
				Assert.Equal((short)EMessageFieldType.Null, types[7005]);
				Assert.Equal(21.5, d.GetFieldAsDoubleByID(7001));
				MessageField vol = d.GetFieldByName("Volume");
				d.Dispose();
				Assert.Equal(120000L, vol.GetValueAsInt64()); // the field outlives its message
				vol.Dispose();
				var second = Next(replies).Data;
				// Field 7006 holds a nested record, and the test reads that record's 7004 field as
				// a string.
				using (var iss = second.GetFieldByID(7006))
				using (var rec = iss.GetValueAsRecord())
					Assert.Equal("Nestlé", rec.GetFieldAsStringByID(7004));
				second.Dispose();
				Assert.Equal((short)EMessageType.EndOfFile, Next(replies).Type);
				var upd = Next(replies);
				Assert.Equal((short)EMessageType.TupleUpdate, upd.Type);
				Assert.Equal(21.6, upd.Data.GetFieldAsDoubleByID(7001));
				// A second request under a name already in use is refused at once with
				// SR_DUPL_NAME.
				using (var dup = Request("Utrig", "create trigger on EQUITY for update as hit", replies))
					Assert.Equal((int)SR_RETURNS.SR_DUPL_NAME, s.SendRequest(dup));
			}
		}

		[Fact]
		public void UnknownTableAnswersFimsReturn()
		{
			var replies = new BlockingCollection<Reply>();
			using (var s = Open())
			using (var r = Request("U9", "create trigger on NOSUCH for update as hit", replies))
			{
				Assert.Equal(0, s.SendRequest(r));
				var e = Next(replies);
				// An unknown table is answered with a FimsReturn message that carries number 1 and
				// the request's name.
				Assert.Equal((short)EMessageType.FimsReturn, e.Type);
				using (var n = e.Data.GetFieldByID((short)FIDS.Number))
				using (var name = e.Data.GetFieldByID((short)FIDS.RequestName))
				{
					Assert.Equal("1", n.GetValueAsString());
					Assert.Equal("U9", name.GetValueAsString());
				}
				// SendRequest itself refuses an empty name with SR_ILLEGAL_NAME.
				using (var empty = new ClientRequest { Name = "", Sql = "select * from EQUITY" })
					Assert.Equal((int)SR_RETURNS.SR_ILLEGAL_NAME, s.SendRequest(empty));
			}
		}

		[Fact]
		public void ArrayAndMapFieldsEnumerate()
		{
			var replies = new BlockingCollection<Reply>();
			using (var s = Open())
			using (var r = Request("Uarr", "create trigger on EQUITY for update as hit", replies))
			{
				s.SendRequest(r);
				Next(replies);
				var d = Next(replies).Data;
				var values = new List<object>();
				using (var arr = d.GetFieldAsArrayByID(7007))
				{
					// Each enumeration restarts from the first element, and nested ones run
					// independently. That gives 3 values, then 3 outer values each followed by the
					// 3 inner ones, 15 in all.
					foreach (object o in arr) values.Add(o);
					foreach (object o in arr) // a second pass, with a nested one
					{
						values.Add(o);
						foreach (object p in arr) values.Add(p);
					}
				}
				Assert.Equal(new object[] { 21.4, 21.45, 21.5, 21.4, 21.4, 21.45, 21.5, 21.45, 21.4, 21.45, 21.5, 21.5, 21.4, 21.45, 21.5 }, values);
				var map = new Dictionary<object, object>();
				var keys = new List<object>();
				using (var f = d.GetFieldByID(7008))
				using (var m = f.GetValueAsMap())
				{
					foreach (DictionaryEntry e in m) map[e.Key] = e.Value;
					// The map's keys 1 and 2 are read the same way, and only the second pass is
					// recorded: 1,1,2 then 2,1,2.
					foreach (DictionaryEntry e in m)
					{
						keys.Add(e.Key);
						foreach (DictionaryEntry e2 in m) keys.Add(e2.Key);
					}
				}
				Assert.Equal(500L, map[1]);
				Assert.Equal(300L, map[2]);
				Assert.Equal(new object[] { 1, 1, 2, 2, 1, 2 }, keys);
				d.Dispose();
			}
		}

		[Fact]
		public void AdminSessionListsOpenSession()
		{
			using (var s = Open())
			using (var admin = new ClientAdminSession())
			{
				int sid = -1;
				// The open demo session is found by user name among all sessions.
				for (int i = 0; i < admin.GetNumTKSessions(); i++)
				{
					int id, pid, state;
					string user;
					Assert.Equal(0, admin.GetTKSession(i, out id, out pid, out state, out user));
					if (user == "demo") sid = id;
				}
				Assert.NotEqual(-1, sid);
				int q = admin.CreateTKSessionQuery(sid);
				int a = admin.AddTKSessionQueryAttribute(q, "Fimslist");
				Assert.Equal(0, admin.UpdateTKSessionQueryValues(q));
				Assert.Equal("127.0.0.1", admin.GetTKSessionQueryString(q, a));
				// A 4000-character value is set and then read 20,000 times.
				admin.SetTKSessionQueryString(q, a, new string('x', 4000));
				GC.Collect();
				long before = Process.GetCurrentProcess().WorkingSet64;
				for (int i = 0; i < 20000; i++) // 160 MB of strings if they were kept
				{
					Assert.Equal(4000, admin.GetTKSessionQueryString(q, a).Length);
					if (i % 2000 == 0) GC.Collect();
				}
				// Working set growth must stay below 80 << 20, which is 83,886,080 bytes, half of
				// what keeping every string would take.
				Assert.True(Process.GetCurrentProcess().WorkingSet64 - before < 80 << 20, "query strings not freed");
				Assert.True(admin.DestroyTKSessionQuery(q));
				// After SetHost names the local host, that host must report as visible.
				admin.SetHost("127.0.0.1", 0, "demo");
				Assert.True(admin.IsHostVisible());
			}
		}
	}
}
