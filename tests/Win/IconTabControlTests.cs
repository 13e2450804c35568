/*
 * Checks with real mouse clicks how IconTabControl handles clicks on a tab. A click on a tab's
 * icon raises IconClicked without selecting that tab, while a click elsewhere on the tab selects
 * it and raises nothing. Click moves the pointer through xdotool, and Pump runs the message loop
 * so the form paints and handles each click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Six.Win;
using Xunit;

namespace Tests.Win
{
	// WinForms tests share one collection: they click the one screen and must not run side by side.
	[Collection("UI")]
	public class IconTabControlTests
	{
		// Clicks the left mouse button at a screen point, as a user does (xdotool under Xvfb).
		internal static void Click(Point screen)
		{
			using (var p = Process.Start("xdotool", string.Format("mousemove {0} {1} click 1", screen.X, screen.Y)))
				p.WaitForExit(10000);
		}

		internal static void Pump(int ms)
		{
			var sw = Stopwatch.StartNew();
			// DoEvents processes the queued messages, and the 10 ms sleep keeps the loop from
			// spinning.
			while (sw.ElapsedMilliseconds < ms) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		[Fact]
		public void IconClickIsRaisedOnlyForTheIcon()
		{
			var clicked = new List<int>();
			using (var form = new Form { Width = 400, Height = 300, StartPosition = FormStartPosition.Manual, Location = new Point(50, 50) }) {
				var tabs = new IconTabControl { Dock = DockStyle.Fill };
				tabs.TabPages.Add("First page");
				tabs.TabPages.Add("Second page");
				tabs.IconClicked += i => clicked.Add(i);
				form.Controls.Add(tabs);
				form.Show();
				Pump(500);

				// GetIconRect is private, so reflection gets tab 1's icon rectangle from its tab
				// rectangle.
				var getIconRect = typeof(IconTabControl).GetMethod("GetIconRect", BindingFlags.NonPublic | BindingFlags.Instance);
				var icon = (Rectangle)getIconRect.Invoke(tabs, new object[] { 1, tabs.GetTabRect(1) });
				Click(tabs.PointToScreen(new Point(icon.X + 8, icon.Y + 8)));
				Pump(500);
				Assert.Equal(new[] { 1 }, clicked);
				// SelectedIndex stays 0 because the icon click must not switch tabs.
				Assert.Equal(0, tabs.SelectedIndex);

				Rectangle tab = tabs.GetTabRect(1);
				// This point is 4 px in from the tab's left edge and halfway down, away from the
				// icon.
				Click(tabs.PointToScreen(new Point(tab.X + 4, tab.Y + tab.Height / 2)));
				Pump(500);
				Assert.Equal(new[] { 1 }, clicked);
				Assert.Equal(1, tabs.SelectedIndex);
			}
		}
	}
}
