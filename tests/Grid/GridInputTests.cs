/*
 * Exercises iGrid's mouse handling and sorting in a shown GridHost form, with real pointer input
 * sent through xdotool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Drawing;
using EvteRio.Windows.iGridLib;
using Xunit;

namespace Tests.Grid
{
	[Collection("UI")]
	public class GridInputTests
	{
		[Fact]
		public void DraggingRowDividerResizesWithinRequestedLimits()
		{
			using (var h = new GridHost(2, 10)) {
				var g = h.Grid;
				g.RowHeader.Width = 24;
				// Every resize is limited to between 10 and 40 pixels, whatever the drag asks for.
				g.RequestRowResize += (s, e) => { e.MinHeight = 10; e.MaxHeight = 40; };
				var ends = new List<int>();
				g.RowHeightEndChange += (s, e) => ends.Add(e.Height);
				GridHost.Pump(100);
				var c = g.Rows[1].Cells[0].Bounds;
				// x 12 lies inside the 24-pixel row header, and y is one pixel above row 1's lower
				// edge, on its divider.
				var p = g.PointToScreen(new Point(12, c.Bottom - 1));
				GridHost.Xdo(string.Format("mousemove {0} {1}", p.X, p.Y));
				GridHost.Xdo("mousedown 1");
				// A 60-pixel drag would pass 40, so the height is clamped and the end event
				// reports 40 exactly once.
				GridHost.Xdo(string.Format("mousemove {0} {1}", p.X, p.Y + 60));
				GridHost.Xdo("mouseup 1");
				Assert.Equal(40, g.Rows[1].Height);
				Assert.Equal(new[] { 40 }, ends);
			}
		}

		[Fact]
		public void HoveringHeaderRequestsItsToolTip()
		{
			using (var h = new GridHost(3, 5)) {
				var g = h.Grid;
				var asked = new List<int>();
				g.RequestColHdrToolTipText += (s, e) => { asked.Add(e.ColIndex); e.Text = "tip " + e.ColIndex; };
				var b = g.Rows[0].Cells[2].Bounds;
				// Five pixels above row 0 is column 2's header, and hovering there must ask for
				// that column's text exactly once.
				var p = g.PointToScreen(new Point(b.X + 10, b.Y - 5));
				GridHost.Xdo(string.Format("mousemove {0} {1}", p.X, p.Y));
				Assert.Equal(new[] { 2 }, asked);
			}
		}

		[Fact]
		public void UnfreezingRowsDuringUpdateStillSortsThem()
		{
			using (var h = new GridHost(1, 5)) {
				var g = h.Grid;
				var values = new[] { 30, 40, 0, 10, 20 };
				for (int r = 0; r < 5; r++)
					g.Rows[r].Cells[0].Value = values[r];
				var frozenRows = typeof(iGrid).GetProperty("FrozenRowCount", BindingFlags.NonPublic | BindingFlags.Instance);
				g.StaySorted = true;
				frozenRows.SetValue(g, 2);
				g.SortObject.Add(0, iGSortOrder.Ascending);
				// The rows are unfrozen between BeginUpdate and EndUpdate; afterwards StaySorted
				// must still sort all five rows, 0 through 40.
				g.BeginUpdate();
				frozenRows.SetValue(g, 0);
				g.EndUpdate();
				Assert.Equal(new[] { 0, 10, 20, 30, 40 }, Enumerable.Range(0, 5).Select(r => (int)g.Rows[r].Cells[0].Value));
			}
		}
	}
}
