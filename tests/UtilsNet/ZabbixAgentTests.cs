/*
 * Tests ZabbixAgent against ZabbixPeer, a TcpListener that reads one request per connection,
 * records it, replies and closes. Active-check requests get the ActiveChecks text, which lists the
 * keys the server asks for, and any other request gets ValueReply. Next decodes the base64 host,
 * key and data of a value request into "host key=data", so the tests compare plain strings.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dranono.Utils4;
using Xunit;

namespace Tests.UtilsNet
{
	/// <summary>The test plays the Zabbix server: one request per connection, reply, close.</summary>
	sealed class ZabbixPeer : IDisposable
	{
		readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
		public volatile string ActiveChecks = "ZBX_EOF\n";
		public volatile string ValueReply = "OK\n";

		public ZabbixPeer()
		{
			m_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		void Serve()
		{
			try
			{
				for (; ; )
				{
					using (TcpClient c = m_listener.AcceptTcpClient())
					{
						NetworkStream ns = c.GetStream();
						string req = "";
						byte[] buf = new byte[4096];
						// A request is complete at "</req>", or, for an active check, once its
						// host line has ended: "ZBX_GET_ACTIVE_CHECKS\nhost1\n" splits into three
						// parts.
						while (!req.Contains("</req>") && !(req.StartsWith("ZBX_GET_ACTIVE_CHECKS") && req.Split('\n').Length > 2))
						{
							int n = ns.Read(buf, 0, buf.Length);
							if (n <= 0) break;
							req += Encoding.UTF8.GetString(buf, 0, n);
						}
						byte[] reply = Encoding.UTF8.GetBytes(req.StartsWith("ZBX_GET_ACTIVE_CHECKS") ? ActiveChecks : ValueReply);
						// The request is queued before the reply is written, so it is already in
						// Requests when the agent has its answer.
						Requests.Add(req);
						ns.Write(reply, 0, reply.Length);
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>Next request; a value request comes back as "host key=data".</summary>
		public string Next()
		{
			string req;
			Assert.True(Requests.TryTake(out req, 15000), "the agent sent nothing");
			Match m = Regex.Match(req, "^<req><host>(.*)</host><key>(.*)</key><data>(.*)</data></req>$");
			if (!m.Success) return req;
			Func<int, string> b64 = i => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[i].Value));
			return b64(1) + " " + b64(2) + "=" + b64(3);
		}

		public void Dispose() { m_listener.Stop(); }
	}

	public class ZabbixAgentTests
	{
		[Fact]
		public void PublishesListedKeysAndReportsAnUnknownKeyOnce()
		{
			using (ZabbixPeer peer = new ZabbixPeer())
			using (ZabbixAgent agent = new ZabbixAgent("App", "127.0.0.1", peer.Port, "host1", null, true))
			{
				// Of the registered variables, only queue and state appear on this list, so
				// unlisted must never be sent, and Other_x belongs to another application.
				peer.ActiveChecks = "App_queue:1:0\nApp_state:1:0\nApp_gone:1:0\nOther_x:1:0\nZBX_EOF\n";
				agent.RegisterIntVariable("queue", "queue length", "", false, 60, 7, 365, null);
				agent.RegisterStringVariable("state", "state", 60, 7, 365, name => "running");
				agent.RegisterIntVariable("unlisted", "not on the server", "", false, 60, 7, 365, null);
				agent.SetValue("queue", 42);
				try
				{
					agent.StartPublishing();
					Assert.Equal("ZBX_GET_ACTIVE_CHECKS\nhost1\n", peer.Next());
					// The first publish tick comes 10 s after the start, then one per second.
					Assert.Equal(new[] { "host1 App_queue=42", "host1 App_state=running" },
						new[] { peer.Next(), peer.Next() }.Sorted());

					// The next active check asks again for App_gone, which the agent doesn't know:
					// its placeholder reports it once.
					typeof(ZabbixAgent).GetMethod("activeChecksWorker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, new object[] { null });
					string req;
					// The invoked check ran synchronously, so its request is already queued. This
					// drains value requests from ticks in between, up to and including that
					// request.
					while (peer.Requests.TryTake(out req) && !req.StartsWith("ZBX_GET_ACTIVE_CHECKS")) { }
					Assert.Equal(new[] { "host1 App_gone=ZBX_NOTSUPPORTED", "host1 App_queue=42", "host1 App_state=running" },
						new[] { peer.Next(), peer.Next(), peer.Next() }.Sorted());
					// On the following tick, App_gone is no longer reported, and only the two
					// listed, known keys are sent.
					Assert.Equal(new[] { "host1 App_queue=42", "host1 App_state=running" },
						new[] { peer.Next(), peer.Next() }.Sorted());
				}
				finally
				{
					// Removes the template files for App from the working directory even when an
					// assertion fails.
					File.Delete("zabbix_templv1_App.xml");
					File.Delete("zabbix_templv2_App.xml");
				}
			}
		}

		[Fact]
		public void SendTrapIsTrueOnlyWhenTheServerSaysOK()
		{
			using (ZabbixPeer peer = new ZabbixPeer())
			using (ZabbixAgent agent = new ZabbixAgent("My App", "127.0.0.1", peer.Port, "host1", null))
			{
				Assert.True(agent.SendTrap("alarm", "disk full"));
				// The trap key goes out as given, without the application name in front.
				Assert.Equal("host1 alarm=disk full", peer.Next());
				peer.ValueReply = "FAILED\n";
				// The FAILED reply makes SendTrap return false.
				Assert.False(agent.SendTrap("alarm", "again"));
			}
		}
	}

	static class Sorting
	{
		/// <summary>
		/// Sorts ordinally in place, so the order in which values of one tick were sent doesn't
		/// matter.
		/// </summary>
		public static string[] Sorted(this string[] a) { Array.Sort(a, StringComparer.Ordinal); return a; }
	}
}
