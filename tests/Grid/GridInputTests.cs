using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EvteRio.Windows.iGridLib;
using Xunit;

namespace Tests.Grid
{
	[Collection("UI")]
	public class GridInputTests
	{
		static int[] Selected(iGrid g) { return g.SelectedRows.Cast<iGRow>().Select(r => r.Index).ToArray(); }

		static Point Mid(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

		[Fact]
		public void ClickSelectsRowAndShiftClickExtends()
		{
			using (var h = new GridHost(3, 20)) {
				var g = h.Grid;
				var down = new List<string>();
				g.CellMouseDown += (s, e) => down.Add(e.RowIndex + "/" + e.ColIndex);
				var p = Mid(g.Rows[2].Cells[1].Bounds);
				h.Click(p.X, p.Y);
				Assert.Equal(new[] { "2/1" }, down);
				Assert.Equal(new[] { 2 }, Selected(g));
				Assert.Equal(2, g.CurRow.Index);

				p = Mid(g.Rows[5].Cells[0].Bounds);
				GridHost.Xdo("keydown shift");
				h.Click(p.X, p.Y);
				GridHost.Xdo("keyup shift");
				Assert.Equal(new[] { 2, 3, 4, 5 }, Selected(g));

				p = Mid(g.Rows[7].Cells[0].Bounds);
				h.Click(p.X, p.Y);
				Assert.Equal(new[] { 7 }, Selected(g));
			}
		}

		[Fact]
		public void DownAndPageDownMoveTheCurrentRow()
		{
			using (var h = new GridHost(3, 100)) {
				var g = h.Grid;
				var p = Mid(g.Rows[1].Cells[0].Bounds);
				h.Click(p.X, p.Y);
				GridHost.Xdo("key Down");
				Assert.Equal(2, g.CurRow.Index);
				GridHost.Xdo("key Next");
				Assert.True(g.CurRow.Index > 8);
				Assert.Equal(new[] { g.CurRow.Index }, Selected(g));
				Assert.True(g.ClientRectangle.Contains(g.CurRow.Cells[0].Bounds));
			}
		}

		[Fact]
		public void HeaderClickSortsAscendingThenDescending()
		{
			using (var h = new GridHost(2, 4)) {
				var g = h.Grid;
				var values = new object[] { 3.5, null, 10.0, 1.0 };
				for (int i = 0; i < 4; i++) g.Rows[i].Cells[1].Value = values[i];
				var events = new List<string>();
				g.BeforeContentsSorted += (s, e) => events.Add("before");
				g.AfterContentsSorted += (s, e) => events.Add("after:" + g.Rows[3].Cells[1].Value);
				var hdr = g.Rows[0].Cells[1].Bounds;
				h.Click(hdr.X + hdr.Width / 2, hdr.Y - 5);
				Assert.Equal(new object[] { null, 1.0, 3.5, 10.0 }, g.Rows.Cast<iGRow>().Select(r => r.Cells[1].Value));
				h.Click(hdr.X + hdr.Width / 2, hdr.Y - 5);
				Assert.Equal(new object[] { 10.0, 3.5, 1.0, null }, g.Rows.Cast<iGRow>().Select(r => r.Cells[1].Value));
				Assert.Equal(new[] { "before", "after:10", "before", "after:" }, events);
			}
		}

		[Fact]
		public void DraggingRowDividerResizesWithinRequestedLimits()
		{
			using (var h = new GridHost(2, 10)) {
				var g = h.Grid;
				g.RowHeader.Width = 24;
				g.RequestRowResize += (s, e) => { e.MinHeight = 10; e.MaxHeight = 40; };
				var ends = new List<int>();
				g.RowHeightEndChange += (s, e) => ends.Add(e.Height);
				GridHost.Pump(100);
				var c = g.Rows[1].Cells[0].Bounds;
				var p = g.PointToScreen(new Point(12, c.Bottom - 1));
				GridHost.Xdo(string.Format("mousemove {0} {1}", p.X, p.Y));
				GridHost.Xdo("mousedown 1");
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
				var p = g.PointToScreen(new Point(b.X + 10, b.Y - 5));
				GridHost.Xdo(string.Format("mousemove {0} {1}", p.X, p.Y));
				Assert.Equal(new[] { 2 }, asked);
			}
		}
	}
}
