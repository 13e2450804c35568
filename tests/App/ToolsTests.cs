/*
 * Checks BraroNex's menu tools, the column header tooltip and the news double-click after a query
 * has filled a tab. The constructor adds advanced mode, system fields and a save path under the
 * test home to the settings that StandInTests writes. Tools are clicked through Fire, which only
 * posts the click, so a modal dialog cannot block the test. Results are then read with WaitGrid,
 * whose first line shows how many tabs exist. Real input comes from xdotool through
 * GridInputTestsXdo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BraroNex;
using EvteRio.Windows.iGridLib;
using Six.Win;
using Xunit;
using static Tests.App.BraroNexTests;
using Prog = Tests.App.BraroNexTests.App;
using static Tests.Win.IconTabControlTests;

namespace Tests.App
{
	// BraroNex's tools (menu items, header tooltip, news double-click) after queries to the stand-ins.
	[Collection("UI")]
	public class ToolsTests : StandInTests
	{
		readonly string m_xml;

		public ToolsTests()
		{
			var s = Cfg();
			s.SetBool("special", "advanced", true);
			s.SetBool("braronex", "sysfields", true);
			m_xml = Path.Combine(m_home, "grid.xml");
			// The test later accepts the save dialog with Return and waits for this file to
			// appear.
			s.SetString("IQ", "LastXmlFilename", m_xml);
		}

		static void Tool(Form1 f) { F<ToolStripMenuItem>(f, Data("tool") + "ToolStripMenuItem").PerformClick(); }

		// Clicks a menu item (a field of Form1 without "ToolStripMenuItem"), without waiting for it.
		static void Fire(Prog app, string tool)
		{
			app.Set("tool", tool);
			// BeginInvoke returns at once, so a tool that opens a modal dialog, such as the XML
			// save, leaves the test free to answer it.
			app.Do(() => { var f = Form1.MainForm; f.BeginInvoke((Action<Form1>)Tool, f); });
		}

		static void SelectTab(Prog app, int index)
		{
			app.Set("tab", index.ToString());
			app.Do(() => OnUi(f => F<IconTabControl>(f, "tabResults").SelectedIndex = int.Parse(Data("tab"))));
		}

		static Point CellPoint(Prog app, string col, int dy)
		{
			app.Set("col", col);
			app.Set("dy", dy.ToString());
			app.Do(() => OnUi(f => {
				var g = ((TabInfo)F<TabPage>(f, "m_currentTab").Tag).grid;
				var b = g.Rows[0].Cells[g.Cols[Data("col")].Index].Bounds;
				// The point lies 10 pixels right of the cell's left edge and dy pixels below row
				// 0's top. For example, -5 lands in the column header above the row and 5 lands
				// inside the cell.
				Put("point", g.PointToScreen(new Point(b.X + 10, b.Y + int.Parse(Data("dy")))));
			}));
			return (Point)app.Get("point");
		}

		[Fact]
		public void MarketDataToolsWorkOnTheQueryTab()
		{
			var app = new Prog(m_home);
			Run(app, "v2", "/snapshot/rt/stock/all");
			WaitGrid(app, "\nABBN|ABB Ltd|");

			GridInputTestsXdo(CellPoint(app, "Last", -5));
			// After the hover, the tooltip text is read from the grid's private
			// fToolTipTextForCell field.
			app.Do(() => OnUi(f => Put("tip", typeof(iGrid).GetField("fToolTipTextForCell", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(((TabInfo)F<TabPage>(f, "m_currentTab").Tag).grid))));
			Assert.Equal("Type: Decimal, Length: 12, Flags: ", app.Get("tip"));

			Fire(app, "showFieldset");
			// The field set opens as a second tab without an image. It has one row per field, with
			// its index, name, type, length, flags and key number.
			WaitGrid(app, "2 -1\nIndex|Name|Type|Length|Flags|KeyNum\n0|Id|String|12|KeyField|0|", "\n9|Isin|String|12|Hidden||");

			// Going back to the query tab makes the hide tool act on that tab's grid.
			SelectTab(app, 0);
			Fire(app, "hideSystemFields");
			app.Do(() => OnUi(f => Put("hidden", string.Join(",", ((TabInfo)F<TabPage>(f, "m_currentTab").Tag).grid.Cols.Cast<iGCol>().Where(c => !c.Visible).Select(c => c.Text)))));
			Assert.Equal("Isin,_Key,_RecordId", app.Get("hidden"));

			Fire(app, "saveXML");
			Thread.Sleep(1500);
			GridInputTestsXdo(null, "key Return");
			// Return accepted the dialog. The loop waits up to 10 seconds for the file while
			// pumping messages, then waits 500 ms more before the file is read.
			for (var sw = Stopwatch.StartNew(); !File.Exists(m_xml) && sw.ElapsedMilliseconds < 10000;)
				Pump(200);
			Thread.Sleep(500);
			var ds = new DataSet();
			ds.ReadXml(m_xml);
			Assert.Contains("ABBN", ds.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["Id"]));

			Fire(app, "openHistory");
			// History opens as a third tab with image 1.
			WaitGrid(app, "3 1\nId|Date|Last|Volume|", "|44.8|91000|", "|88.1|120000|");
			app.Close();
		}

		static void GridInputTestsXdo(Point? p, string cmd = "")
		{
			// With a point, the pointer moves first and cmd runs in the same xdotool call; without
			// a point, only cmd runs. The 700 ms of pumping lets the app handle the input.
			var args = p == null ? cmd : string.Format("mousemove {0} {1} {2}", p.Value.X, p.Value.Y, cmd);
			using (var x = Process.Start("xdotool", args))
				x.WaitForExit(10000);
			Pump(700);
		}

		[Fact]
		public void DoubleClickOnANewsCellWritesTheArticle()
		{
			var app = new Prog(m_home);
			Run(app, "v2", "/news/rt/all");
			WaitGrid(app, "|/news/rt/item1|");
			// A double click of button 1, five pixels into row 0's Link cell.
			GridInputTestsXdo(CellPoint(app, "Link", 5), "click --repeat 2 1");
			string file = null;
			for (var sw = Stopwatch.StartNew(); file == null && sw.ElapsedMilliseconds < 10000;) {
				// The article is written to a temp file recorded in m_tempFiles, and the loop
				// waits up to 10 seconds for the first one.
				app.Do(() => OnUi(f => Put("file", F<List<Tuple<string, DateTime>>>(f, "m_tempFiles").Select(t => t.Item1).FirstOrDefault())));
				file = (string)app.Get("file");
			}
			Assert.Contains("ABB raises its outlook", File.ReadAllText(file));
			app.Close();
			// Closing the app must delete its temp files.
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void ConnectionListShowsTheOpenMdfSessionOnly()
		{
			var app = new Prog(m_home);
			Run(app, "mdfbad", "EQUITY");
			// The refused MDF login comes first, so the list later shows that it left no session
			// behind.
			WaitMessage(app);
			Run(app, "mdf", "EQUITY");
			WaitGrid(app, "\n0|ABBN");
			Fire(app, "listCurrentRENLEFENConnections");
			var g = WaitGrid(app, "Server|Username|Protocol|Uses|Ok\n");
			Assert.EndsWith("Ok\n127.0.0.1|demo|<NULL>|1|True|", g);
			// closing the query's tab releases its session
			app.Do(() => OnUi(f => typeof(Form1).GetMethod("tabResults_IconClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { 0 })));
			Fire(app, "listCurrentRENLEFENConnections");
			// After the query tab is closed, the new list is the second tab and ends at its Ok
			// column title, so no session remains.
			Assert.EndsWith("Ok", WaitGrid(app, "2 -1\nServer|"));
			app.Close();
		}

		[Fact]
		public void IqCacheSessionsAndLogout()
		{
			var app = new Prog(m_home);
			app.Set("entry", "iq");
			app.Set("query", "InsTy:Bond");
			app.Do(Select);
			// A cache time of 60 is typed before Execute, so the IQ result is cached.
			app.Do(() => OnUi(f => F<TextBox>(f, "txtCacheTime").Text = "60"));
			Click((Point)app.Get("exec"));
			WaitGrid(app, "\nCHGB31|");
			Fire(app, "displayIQCache");
			// The cache tab lists the 3 bond rows and the query URL, with the colon URL-encoded.
			WaitGrid(app, "TimeStamp|ValidTo|Records|Query\n", "|3|http://127.0.0.1:", "/sixiq/act?query=InsTy%3aBond&");
			Fire(app, "listCurrentIQSession");
			WaitGrid(app, "3 -1\nUsername|Ticket|ValidTo|LoginTime\ndemo|");
			Fire(app, "logoutIQ");
			Fire(app, "listCurrentIQSession");
			// After logout, the fourth tab has only its column titles.
			var g = WaitGrid(app, "4 -1\nUsername|Ticket|ValidTo|LoginTime");
			Assert.EndsWith("LoginTime", g);
			app.Close();
		}
	}
}
