/*
 * Tests start the program's Main in a separate AppDomain through App, pointing XDG_CONFIG_HOME at
 * a fresh temp home, and wait until the main form has a handle. The constructor seeds the config
 * file and a phonebook before any App starts. Data crosses domains through AppDomain data slots:
 * App.Set and App.Get on the test side, Put and Data inside the program. Static callbacks run on
 * the form's thread through OnUi and reach private Form1 members by reflection. Close shuts the
 * form, waits for Main to return, keeps "state" and unloads the domain, so a second App on the
 * same home sees what the first one saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using BraroNex;
using Dranono.Utils4;
using Six.Win;
using Xunit;
using static Tests.Win.IconTabControlTests;

namespace Tests.App
{
	// Runs BraroNex.exe's Main in its own AppDomain (its settings values and log take their
	// types and names from the entry assembly, which has to be BraroNex.exe), with its work
	// folder (ApplicationData) under a temp directory.
	[Collection("UI")]
	public class BraroNexTests : IDisposable
	{
		/// <summary>
		/// A new folder per test instance, so tests never share settings; Dispose removes it.
		/// </summary>
		readonly string m_home = Path.Combine(Path.GetTempPath(), "braronex-" + Guid.NewGuid().ToString("N"));
		readonly string m_workDir;

		public BraroNexTests()
		{
			m_workDir = Path.Combine(m_home, "Example Vendor", "BraroNex");
			Directory.CreateDirectory(m_workDir);
			// Written before any App starts, so the program reads it at launch.
			Cfg().SetBool("braronex", "checkfornewversion", false);
			// A single entry "A"; the expected "A,B" in the round-trip test depends on it.
			using (var w = File.Create(Path.Combine(m_workDir, "phonebook.xml")))
				new XmlSerializer(typeof(List<PhoneBookEntry>)).Serialize(w, new List<PhoneBookEntry> { new PhoneBookEntry { Name = "A", renlefenServer = "127.0.0.1", renlefenPort = 1 } });
		}

		public void Dispose()
		{
			// Cleanup is best effort; a failed delete is ignored.
			try { Directory.Delete(m_home, true); } catch { }
		}

		/// <summary>
		/// Each call returns a fresh Settings object for BraroNex.cfg in the work folder, the file
		/// the program loads.
		/// </summary>
		Settings Cfg()
		{
			var s = new Settings(this);
			s.SetPath(m_workDir);
			s.SetFilename("BraroNex.cfg");
			return s;
		}

		// The running program in its AppDomain; Do runs a static method there, on the form's thread.
		internal sealed class App
		{
			/// <summary>
			/// Built from this domain's setup information, so it loads assemblies from the same
			/// base.
			/// </summary>
			readonly AppDomain m_dom = AppDomain.CreateDomain("BraroNex", null, AppDomain.CurrentDomain.SetupInformation);
			readonly Thread m_thread;
			Exception m_error;

			public App(string home, params string[] args)
			{
				// The variable is changed only while Main starts and is restored in the finally
				// block.
				var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
				try {
					// An exception thrown by Main is kept in m_error and checked after start and
					// after close.
					m_thread = new Thread(() => { try { m_dom.ExecuteAssemblyByName(typeof(Form1).Assembly.FullName, args); } catch (Exception e) { m_error = e; } });
					m_thread.Start();
					var sw = System.Diagnostics.Stopwatch.StartNew();
					// Polls for up to 20 seconds and stops early if the thread ends, running Ready
					// inside the program's domain on each pass.
					while (!(bool)(Get("ready") ?? false) && m_thread.IsAlive && sw.ElapsedMilliseconds < 20000) {
						Thread.Sleep(100);
						m_dom.DoCallBack(Ready);
					}
				} finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
				Assert.Null(m_error);
				Pump(300);
			}

			static void Ready()
			{
				var f = Form1.MainForm;
				// "ready" is set through OnUi, so it is true only once the form's thread is
				// processing queued calls.
				if (f != null && f.IsHandleCreated)
					OnUi(_ => AppDomain.CurrentDomain.SetData("ready", true));
			}

			public object Get(string key) { return m_dom.GetData(key); }
			public void Set(string key, object value) { m_dom.SetData(key, value); }
			public void Do(CrossAppDomainDelegate d) { m_dom.DoCallBack(d); Pump(300); }

			public void Close()
			{
				m_dom.DoCallBack(CloseForm);
				Assert.True(m_thread.Join(20000));
				Assert.Null(m_error);
				// Read before Unload, because the domain's data slots go away with it.
				State = (string)Get("state");
				AppDomain.Unload(m_dom);
			}

			public string State;

			static void CloseForm() { OnUi(f => f.Close()); }
		}

		// Mono's Invoke runs on the calling thread when called from another AppDomain; BeginInvoke queues.
		internal static void OnUi(Action<Form1> a) { var f = Form1.MainForm; f.EndInvoke(f.BeginInvoke(a, f)); }
		/// <summary>
		/// Runs inside the program's domain; the test reads the value back with App.Get.
		/// </summary>
		internal static void Put(string key, object value) { AppDomain.CurrentDomain.SetData(key, value); }
		internal static T F<T>(Form1 f, string name) { return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
		internal static void SetF(Form1 f, string name, object value) { typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, value); }

		static void Edit()
		{
			OnUi(f => {
				// Sets every value that Read reports, so the round trip checks each of them.
				var b = new PhoneBookEntry { Name = "B", renlefenServer = "127.0.0.1", renlefenPort = 2, Version = 1 };
				f.Phonebook["B"] = b;
				SetF(f, "m_curentPhoneBookEntry", b);
				F<ComboBox>(f, "cmbQuery").Text = "/snapshot/rt/stock/all";
				f.Bounds = new Rectangle(30, 40, 900, 650);
				f.DefaultUsername = "user1";
				f.DefaultPassword = "secret";
			});
		}

		static void Read()
		{
			OnUi(f => {
				var e = F<PhoneBookEntry>(f, "m_curentPhoneBookEntry");
				// Fields in order: phonebook keys, current entry name and version, query text,
				// bounds, username, password, query history; a null current entry leaves its
				// fields empty.
				Put("state", string.Join("|", string.Join(",", f.Phonebook.Keys), e?.Name, e?.Version, F<ComboBox>(f, "cmbQuery").Text,
					f.Bounds, f.DefaultUsername, f.DefaultPassword, string.Join(",", F<ComboBox>(f, "cmbQuery").Items.Cast<object>())));
			});
		}

		[Fact]
		public void OpensClosesAndReadsBackWhatItSaved()
		{
			var app = new App(m_home);
			app.Do(Edit);
			app.Close();

			app = new App(m_home);
			app.Do(Read);
			app.Close();
			// The trailing empty field means the query box holds no history items.
			Assert.Equal("A,B|B|1|/snapshot/rt/stock/all|{X=30,Y=40,Width=900,Height=650}|user1|secret|", app.State);
		}

		[Fact]
		public void HistoryKeepsOnlyTheNewestEntries()
		{
			// The type is non-public, so the dictionary and one collection per QueryType are built
			// by reflection.
			var coll = typeof(Form1).Assembly.GetType("BraroNex.PrevTextCollection");
			var queries = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(QueryType), coll));
			foreach (QueryType t in Enum.GetValues(typeof(QueryType)))
				queries[t] = Activator.CreateInstance(coll);
			foreach (var q in new[] { "/old", "/mid", "/new" }) {
				coll.GetMethod("Add", new[] { typeof(string) }).Invoke(queries[QueryType.RENLEFEN], new object[] { q });
				// Spaces the three adds apart in time.
				Thread.Sleep(20);
			}
			var s = Cfg();
			// With a limit of 2, the three queries become "/new,/mid": newest first, and "/old"
			// dropped.
			s.SetInt("IQ", "NumEntriesInHistory", 2);
			s.SetSerialized("History", "Queries", queries);

			var app = new App(m_home);
			app.Do(Read);
			app.Close();
			Assert.EndsWith("|/new,/mid", app.State);
		}

		// The selected tab's close icon; the tab count, whether the form follows the selected tab, and
		// whether its page shows.
		static void IconOfSelectedTab()
		{
			OnUi(f => {
				var tabs = F<IconTabControl>(f, "tabResults");
				var sel = tabs.SelectedIndex;
				var icon = (Rectangle)typeof(IconTabControl).GetMethod("GetIconRect", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tabs, new object[] { sel, tabs.GetTabRect(sel) });
				// A point 8 pixels inside the icon rectangle, in screen coordinates for the click.
				Put("icon", tabs.PointToScreen(new Point(icon.X + 8, icon.Y + 8)));
				// For example "2 True True": two pages, the form tracks the selected tab (which
				// has a Tag), and its page is visible.
				Put("tabs", string.Format("{0} {1} {2}", tabs.TabPages.Count, tabs.SelectedTab == F<TabPage>(f, "m_currentTab") && tabs.SelectedTab.Tag != null, tabs.SelectedTab.Visible));
			});
		}

		static Point Center(Control c, Rectangle r) { return c.PointToScreen(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)); }

		static ToolStripMenuItem Menu(Form1 f)
		{
			// Ampersands are stripped, so "&Help" matches "Help"; the wanted text comes from the
			// "menu" slot.
			return F<MenuStrip>(f, "menuStrip1").Items.OfType<ToolStripMenuItem>().First(m => m.Text.Replace("&", "") == StandInTests.Data("menu"));
		}

		// Clicks a menu of the menu strip, then the item of its drop-down, both by their texts.
		internal static void ClickMenu(App app, string menu, string item)
		{
			// The lambdas run in the program's domain, so the texts travel through data slots
			// rather than locals.
			app.Set("menu", menu);
			app.Set("item", item);
			app.Do(() => OnUi(f => Put("at", Center(F<MenuStrip>(f, "menuStrip1"), Menu(f).Bounds))));
			Click((Point)app.Get("at"));
			app.Do(() => OnUi(f => {
				var m = Menu(f);
				Put("at", Center(m.DropDown, m.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == StandInTests.Data("item")).Bounds));
			}));
			// The item's bounds are read only after the first click has opened the drop-down.
			Click((Point)app.Get("at"));
		}

		// Plays the download host through the default proxy: every request gets the version given.
		static void UseVersionProxy()
		{
			// Port 0 lets the system pick a free port.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
			// Read inside the program's domain, where the test's App.Set put it.
			var body = (string)AppDomain.CurrentDomain.GetData("version");
			new Thread(() => {
				for (;;)
					using (var c = l.AcceptTcpClient()) {
						var s = c.GetStream();
						var r = new StreamReader(s);
						// Records the request line, then skips headers up to the blank line.
						Put("asked", r.ReadLine());
						while (r.ReadLine().Length > 0) { }
						var w = new StreamWriter(s);
						w.Write("HTTP/1.1 200 OK\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}", body.Length, body);
						w.Flush();
					}
			}) { IsBackground = true }.Start();
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CheckForNewVersionAsksTheDownloadHost(bool newer)
		{
			var app = new App(m_home);
			var version = typeof(Form1).Assembly.GetName().Version;
			// For version 3.2, "newer" serves "4.0"; otherwise it serves the program's own
			// version.
			app.Set("version", newer ? new Version(version.Major + 1, 0).ToString() : version.ToString());
			app.Do(UseVersionProxy);
			ClickMenu(app, "Help", "Check for new version");
			Assert.Equal(newer ? string.Format("BraroNex {0}.0 is available. Open the download page?", version.Major + 1) : "This is the latest version.", StandInTests.WaitMessage(app));
			// Requests sent to a proxy carry the absolute URI in the request line.
			Assert.Equal("GET http://downloads.example/download/BraroNex/version.txt HTTP/1.1", app.Get("asked"));
			app.Close();
		}

		static void AddTab() { OnUi(f => typeof(Form1).GetMethod("addTab", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null)); }

		[Fact]
		public void ClosingATabByItsIconKeepsOneTab()
		{
			var app = new App(m_home);
			app.Do(AddTab);
			// Selects the first of the two tabs.
			app.Do(() => OnUi(f => F<IconTabControl>(f, "tabResults").SelectedIndex = 0));
			app.Do(IconOfSelectedTab);
			Assert.Equal("2 True True", app.Get("tabs"));
			// the first tab, then the only one
			for (int n = 0; n < 2; n++) {
				// The first click closes the first tab, leaving one; the second click, on the only
				// tab, still leaves one.
				Click((Point)app.Get("icon"));
				Pump(500);
				app.Do(IconOfSelectedTab);
				Assert.Equal("1 True True", app.Get("tabs"));
			}
			app.Close();
		}
	}
}
