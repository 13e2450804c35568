using System.Drawing;
using System.Windows.Forms;
using EvteRio.Windows.iGridLib;
using Xunit;

namespace Tests.Grid
{
	[Collection("UI")]
	public class GridScreenTests
	{
		[Fact]
		public void VerticalScrollBarFollowsRowsAndWheelMovesFirstVisibleRow()
		{
			using (var h = new GridHost(3, 0)) {
				var g = h.Grid;
				Assert.False(g.VScrollBar.Visible);
				g.Rows.AddRange(300);
				int rh = g.Rows[0].Height;
				Assert.True(g.VScrollBar.Visible);
				Assert.Equal(300 * rh, g.VScrollBar.Maximum + 1);
				g.Rows.RemoveRange(0, 100);
				Assert.Equal(200 * rh, g.VScrollBar.Maximum + 1);

				int clicked = -1;
				g.CellMouseDown += (s, e) => clicked = e.RowIndex;
				var top = g.Rows[0].Cells[0].Bounds;
				var p = g.PointToScreen(new Point(top.X + 5, top.Y + rh / 2));
				GridHost.Xdo(string.Format("mousemove {0} {1} click 5 click 5", p.X, p.Y));
				Assert.True(g.VScrollBar.Value > 0);
				h.Click(top.X + 5, top.Y + rh / 2);
				Assert.Equal(g.VScrollBar.Value / rh, clicked);
			}
		}

		[Fact]
		public void AutoWidthFitsTheLongestText()
		{
			using (var h = new GridHost(2, 50)) {
				var g = h.Grid;
				string longest = "a rather long instrument name, longer than the rest";
				g.Rows[37].Cells[1].Value = longest;
				g.Cols[1].AutoWidth();
				Assert.True(g.Cols[1].Width >= TextRenderer.MeasureText(longest, g.Font).Width);
				Assert.True(g.Cols[0].Width >= TextRenderer.MeasureText("Col0", g.Font).Width);
			}
		}

		[Fact]
		public void CellBoundsBelowTheVisibleAreaAreOutsideTheClientArea()
		{
			using (var h = new GridHost(3, 300)) {
				var g = h.Grid;
				Assert.True(g.Rows[250].Cells[1].Bounds.Top >= g.ClientSize.Height);
				Assert.True(g.ClientRectangle.Contains(g.Rows[3].Cells[1].Bounds));
				g.SetCurRow(250);
				Assert.True(g.ClientRectangle.Contains(g.Rows[250].Cells[1].Bounds));
				Assert.True(g.Rows[3].Cells[1].Bounds.Bottom <= 0);
			}
		}
	}
}
