/*
 * Drives the BraroNex main form with real clicks against local market data, IQ and MDF servers,
 * then reads the results back as text. StandInTests gives each test a fresh temporary home with
 * settings and a phonebook whose entries point at servers it starts on loopback ports, and Dispose
 * stops those servers. Its static helpers run inside the app through app.Do, so they exchange
 * values with the test through app.Set and app.Get, read back with Data and written with Put. A
 * test calls Run to execute a query, then polls WaitGrid or WaitMessage until the expected text
 * appears or 15 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using BraroNex;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;
using IqService;
using Xunit;
using static Tests.App.BraroNexTests;
using Prog = Tests.App.BraroNexTests.App;
using static Tests.Win.IconTabControlTests;

namespace Tests.App
{
	// BraroNex with the stand-ins (market data v1/v2, IQ, MDF), started per test on free loopback
	// ports; the phonebook has one entry for each.
	public abstract class StandInTests : IDisposable
	{
		/// <summary>
		/// A new GUID for each instance keeps runs from sharing a home; Dispose deletes the whole
		/// tree.
		/// </summary>
		protected readonly string m_home = Path.Combine(Path.GetTempPath(), "braronex-" + Guid.NewGuid().ToString("N"));
		protected readonly string m_workDir;
		readonly RenlefenServer.Server m_renlefen;
		readonly IqServer m_iq;
		protected readonly int m_port;

		protected Settings Cfg()
		{
			var s = new Settings(this);
			s.SetPath(m_workDir);
			s.SetFilename("BraroNex.cfg");
			return s;
		}

		protected StandInTests()
		{
			m_workDir = Path.Combine(m_home, "Example Vendor", "BraroNex");
			Directory.CreateDirectory(m_workDir);
			var s = Cfg();
			s.SetBool("braronex", "checkfornewversion", false);
			s.SetInt("braronex", "blipptime", 5000);
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			m_renlefen = new RenlefenServer.Server(Path.Combine(dir, "renlefen-data"));
			// Port 0 lets the server choose; Start returns the port it bound. The second listener,
			// started with true, is the one the v1c entry uses together with Version 1 and
			// compression.
			m_port = m_renlefen.Start(0, false);
			var cport = m_renlefen.Start(0, true);
			// Binding a listener to port 0 and stopping it gives a port number that was free a
			// moment ago; the IQ server is then started on it.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var iqUrl = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			m_iq = new IqServer(Path.Combine(dir, "iqdata.tsv"), Path.Combine(dir, "IqService.ini"));
			m_iq.Start(new Uri(iqUrl).Port);
			var book = new List<PhoneBookEntry> {
				new PhoneBookEntry { Name = "v2", renlefenServer = "127.0.0.1", renlefenPort = m_port, renlefenUsername = "demo", renlefenPassword = "demo" },
				new PhoneBookEntry { Name = "v1c", renlefenServer = "127.0.0.1", renlefenPort = cport, renlefenUsername = "demo", renlefenPassword = "demo", Version = 1, renlefenCompression = true },
				new PhoneBookEntry { Name = "bad", renlefenServer = "127.0.0.1", renlefenPort = m_port, renlefenUsername = "demo", renlefenPassword = "wrong" },
				new PhoneBookEntry { Name = "iq", type = ConnectionType.IQ, Username = "demo", Password = "demo123", TicketUrl = iqUrl + "/passport", Url = iqUrl + "/sixiq" },
				new PhoneBookEntry { Name = "mdf", type = ConnectionType.MDFSelect, mdfSelectServer = "127.0.0.1", mdfSelectUsername = "demo", mdfSelectPassword = "demo123" },
				new PhoneBookEntry { Name = "mdfbad", type = ConnectionType.MDFSelect, mdfSelectServer = "127.0.0.1", mdfSelectUsername = "demo", mdfSelectPassword = "wrong" },
			};
			// The phonebook is serialized as a plain list of entries into the work directory, so
			// each test can pick an entry by its Name.
			using (var w = File.Create(Path.Combine(m_workDir, "phonebook.xml")))
				new XmlSerializer(typeof(List<PhoneBookEntry>)).Serialize(w, book);
		}

		public void Dispose()
		{
			m_renlefen.Stop();
			m_iq.Dispose();
			// Errors from the delete are swallowed, so a failed clean-up does not fail the test.
			try { Directory.Delete(m_home, true); } catch { }
		}

		internal static string Data(string key) { return (string)AppDomain.CurrentDomain.GetData(key); }

		/// <summary>
		/// Runs on the app's UI thread. When an entry name is set, it stores that phonebook entry
		/// in the private m_curentPhoneBookEntry field and calls the private showPhonebook. It then
		/// types the query and stores the Execute button's screen centre under exec. Only the
		/// position is stored, because the click itself is made by Run after this call returns.
		/// </summary>
		internal static void Select()
		{
			OnUi(f => {
				if (Data("entry") != null) {
					var entry = f.Phonebook[Data("entry")];
					entry.FixTypes();
					SetF(f, "m_curentPhoneBookEntry", entry);
					typeof(Form1).GetMethod("showPhonebook", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
				}
				F<ComboBox>(f, "cmbQuery").Text = Data("query");
				var b = F<Button>(f, "button8");
				Put("exec", b.PointToScreen(new Point(b.Width / 2, b.Height / 2)));
			});
		}

		// Selects a phonebook entry (null: keeps the current one), types the query and clicks Execute.
		internal static void Run(Prog app, string entry, string query)
		{
			app.Set("entry", entry);
			app.Set("query", query);
			app.Do(Select);
			// The click goes through the real pointer at the point Select stored, so it reaches
			// the button as user input.
			Click((Point)app.Get("exec"));
		}

		// The current tab as text: tab count and image, then column titles, then one line per row,
		// a blipped cell's value followed by @ and its colour.
		internal static void ReadGrid()
		{
			OnUi(f => {
				var tp = F<TabPage>(f, "m_currentTab");
				var g = ((TabInfo)tp.Tag).grid;
				// The first line holds the number of tabs in the tab control and this tab's image
				// index, e.g. 1 1 for a single market data tab.
				var sb = new StringBuilder(string.Format("{0} {1}\n", tp.Parent.Controls.Count, tp.ImageIndex));
				// The grid is read under its own lock, so the columns and rows come from one state
				// with respect to any code that takes the same lock.
				lock (g) {
					sb.Append(string.Join("|", g.Cols.Cast<iGCol>().Select(c => c.Text)));
					foreach (iGRow r in g.Rows) {
						sb.Append('\n');
						foreach (iGCell c in r.Cells) {
							// Invariant culture keeps decimals as 45.3 on any machine culture.
							// Every cell, the last one too, is followed by |, so a row reads like
							// Id|Name|Mkt|…|.
							sb.Append(Convert.ToString(c.Value, CultureInfo.InvariantCulture));
							// A cell with a back colour set gets @ and the colour's name, e.g.
							// 12015.1@Blue.
							if (!c.BackColor.IsEmpty)
								sb.Append('@').Append(c.BackColor.Name);
							sb.Append('|');
						}
					}
				}
				Put("grid", sb.ToString());
			});
		}

		internal static string WaitGrid(Prog app, params string[] parts)
		{
			string g = null; var all = new List<string>();
			// Polls without a pause until every part is a substring of one snapshot. Each distinct
			// snapshot is kept in order, so a timeout shows how the grid changed.
			for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 15000;) {
				app.Do(ReadGrid);
				g = (string)app.Get("grid");
				if (parts.All(g.Contains)) return g;
				if (!all.Contains(g)) all.Add(g);
			}
			Assert.True(false, "grid:\n" + string.Join("\n-----\n", all));
			return null;
		}

		// Closes an open message box and returns its text.
		static void TakeMessage()
		{
			OnUi(f => {
				// The message box is found by its type name, and its text is read from the private
				// msgbox_text field. Closing it lets the next call see the next box, so two
				// WaitMessage calls in a row expect two boxes.
				var m = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
				Put("msg", m == null ? null : m.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m));
				m?.Close();
			});
		}

		internal static string WaitMessage(Prog app)
		{
			// Returns the first message seen within 15 seconds; otherwise the assertion fails with
			// no message.
			for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 15000;) {
				app.Do(TakeMessage);
				if (app.Get("msg") != null) return (string)app.Get("msg");
			}
			Assert.True(false, "no message");
			return null;
		}

	}

	[Collection("UI")]
	public class QueryTests : StandInTests
	{
		[Fact]
		public void V2QueryFillsATabAndBlipsAnUpdate()
		{
			var app = new Prog(m_home);
			Run(app, "v2", "/snapshot/rt/stock/all");
			var g = WaitGrid(app, "\nABBN|ABB Ltd|XSWX|", "\nUBSG|UBS Group AG|XSWX|<NULL>|");
			// 1 1 is one tab with image index 1, and the column line must follow it exactly.
			Assert.StartsWith("1 1\nId|Name|Mkt|Last|Volume|Time|Date|Trades|Halted|Isin|Row\n", g);
			// the played updates end with a reload of the whole table
			WaitGrid(app, "\nABBN|ABB Ltd|XSWX|45.3|1200|", "\nROG|", "|251.2|");
			Run(app, "v2", "/snapshot/rt/index/all");
			// A second query on the same entry must also colour its updated Last and Change cells.
			WaitGrid(app, "|12015.1@Blue|-11.45@Blue|");
			app.Close();
		}

		[Fact]
		public void V1CompressedQueryFillsATabAndBlipsAnUpdate()
		{
			var app = new Prog(m_home);
			Run(app, "v1c", "/snapshot/rt/index/all");
			// The v1 compressed connection must give the index table with the columns Id through
			// Row.
			WaitGrid(app, "1 1\nId|Name|Last|Change|Time|Row\nSMI|Swiss Market Index|", "\nSPI|");
			WaitGrid(app, "|12015.1@Blue|-11.45@Blue|");
			app.Close();
		}

		[Fact]
		public void IqEntryPickedFromThePhonebookMenuFillsATab()
		{
			var app = new Prog(m_home);
			ClickMenu(app, "Phonebook", "iq");
			// A null entry keeps the one the Phonebook menu just chose, so only the query is
			// typed.
			Run(app, null, "InsTy:Share Ccy:SEK");
			var g = WaitGrid(app, "FJRD|Fjord Motors AB ser. B|", "ISBR|");
			Assert.StartsWith("1 0\nId|Nm|Isin|Mkt|Ccy|InsTy|A|B|Pd|MatDt|Tm\n", g);
			// Six lines are the tab line, the column titles and four rows.
			Assert.Equal(6, g.Split('\n').Length);
			app.Close();
		}

		[Fact]
		public void MdfQueryFillsATabAndTakesAnUpdate()
		{
			var app = new Prog(m_home);
			Run(app, "mdf", "EQUITY");
			// MDF tabs carry image 3. The columns are Row, the two AckKey fields, DDMMYY and
			// numeric field ids.
			WaitGrid(app, "1 3\nRow|AckKey1|AckKey2|DDMMYY|7001|7002|7003|7004", "\n0|ABBN", "\n1|NESN");
			WaitGrid(app, "|21.6@Blue|", "|120500@Blue|");
			app.Do(() => OnUi(f => Put("records", F<Label>(f, "lblRecords").Text)));
			// After the update, the records label still counts the two rows.
			Assert.Equal("Records: 2", app.Get("records"));
			app.Close();
		}

		[Fact]
		public void BadPasswordAndUnknownPathEndInAMessage()
		{
			var app = new Prog(m_home);
			// The refused login shows nothing by itself; the field set and the subscription that
			// follow are each refused with the server's text.
			Run(app, "bad", "/snapshot/rt/stock/all");
			Assert.Equal("Not logged in", WaitMessage(app));
			Assert.Equal("Not logged in", WaitMessage(app));
			Run(app, "v2", "/snapshot/rt/nothing/all");
			// The unknown path is refused twice: first for its field set, requested under the path
			// with #fs, then for the subscription itself.
			Assert.Equal("Unknown path: /snapshot/rt/nothing/all#fs", WaitMessage(app));
			Assert.Equal("Unknown path: /snapshot/rt/nothing/all", WaitMessage(app));
			Run(app, "mdfbad", "EQUITY");
			// The refused MDF login arrives as a message that starts with Connect failed.
			Assert.StartsWith("Connect failed", WaitMessage(app));
			// After these failures, a good query on v2 must still fill a grid.
			Run(app, "v2", "/snapshot/rt/index/all");
			WaitGrid(app, "\nSMI|");
			app.Close();
		}

		[Fact]
		public void StartLinkOpensItsQuery()
		{
			var app = new Prog(m_home, "braronex://127.0.0.1:" + m_port + "/snapshot/rt/index/all");
			WaitGrid(app, "\nSMI|Swiss Market Index|");
			app.Close();
		}

		[Fact]
		public void StartLinkToAnotherHostAsksBeforeSendingTheDefaultLogin()
		{
			var s = Cfg();
			s.SetString("default", "username", "demo");
			// A default login is stored in the default section before the app starts, so there is
			// a login the app could send.
			s.SetString("default", "password", Convert.ToBase64String(new K(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 }).e("demo")));
			// No phonebook entry matches this host text, prefix and suffix included.
			var host = "v1:127.0.0.1:" + m_port + ",u";
			var app = new Prog(m_home, "braronex://" + host + "/snapshot/rt/index/all");
			Assert.Equal(host + " is not in the phone book. Send the default login to it?", WaitMessage(app));
			app.Do(ReadGrid);
			// Once the question is closed, the only tab still has image -1 and no columns, so
			// nothing was queried.
			Assert.Equal("1 -1\n", app.Get("grid"));
			app.Close();
		}
	}
}
