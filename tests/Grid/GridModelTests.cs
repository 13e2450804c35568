using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using EvteRio.Windows.iGridLib;
using Xunit;

namespace Tests.Grid
{
	[Collection("UI")]
	public class GridModelTests
	{
		[Fact]
		public void ColumnsAreFoundByKeyAndIndexInOrder()
		{
			var g = new iGrid();
			g.Cols.Add("Nm", "Name");
			g.Cols.Add("Pd", "Price");
			var row = g.Cols.Add("Row", "Row");
			row.Order = 0;
			Assert.Equal(3, g.Cols.Count);
			Assert.Equal(1, g.Cols["Pd"].Index);
			Assert.Equal("Price", g.Cols[1].Text);
			Assert.Equal(new[] { "Nm", "Pd", "Row" }, g.Cols.Cast<iGCol>().Select(c => c.Key));
			Assert.Equal(new[] { 1, 2, 0 }, g.Cols.Cast<iGCol>().Select(c => c.Order));
			g.Cols.Clear();
			Assert.Equal(0, g.Cols.Count);
			Assert.Throws<ArgumentException>(() => g.Cols["Nm"]);
		}

		[Fact]
		public void RowsAreAddedInRangesKeyedAndRemoved()
		{
			var g = new iGrid();
			g.Cols.Add("a", "A");
			g.Rows.AddRange(5);
			g.Rows[3].Key = "k3";
			g.Rows.Add().Key = "k5";
			Assert.Equal(6, g.Rows.Count);
			Assert.True(g.Rows.KeyExists("k3"));
			Assert.Equal(5, g.Rows["k5"].Index);
			g.Rows.RemoveAt(g.Rows["k3"].Index);
			Assert.False(g.Rows.KeyExists("k3"));
			Assert.Equal(4, g.Rows["k5"].Index);
			g.Rows.RemoveRange(1, 2);
			Assert.Equal(new[] { 0, 1, 2 }, g.Rows.Cast<iGRow>().Select(r => r.Index));
			Assert.Equal("k5", g.Rows[2].Key);
			g.Rows.Clear();
			Assert.Equal(0, g.Rows.Count);
			Assert.False(g.Rows.KeyExists("k5"));
		}

		[Fact]
		public void UnknownCellKeyThrowsAndCellStaysOnItsRow()
		{
			var g = new iGrid();
			g.Cols.Add("a", "A");
			g.Rows.AddRange(4);
			var cell = g.Rows[3].Cells["a"];
			cell.Value = 42;
			Assert.ThrowsAny<Exception>(() => g.Rows[0].Cells["nope"]);
			g.Rows.RemoveRange(0, 2);
			Assert.Equal(1, cell.RowIndex);
			cell.AuxValue = 1;
			Assert.Equal(42, g.Rows[1].Cells[0].Value);
			Assert.Equal(1, g.Rows[1].Cells["a"].AuxValue);
		}

		[Fact]
		public void CellColoursComeFromCellRowColumnAndDefaultStyles()
		{
			using (var h = new GridHost(3, 3)) {
				var g = h.Grid;
				g.RowMode = false;
				g.DefaultCol.CellStyle = new iGCellStyle { BackColor = Color.Red };
				g.Cols[1].CellStyle.BackColor = Color.Lime;
				g.Rows[1].CellStyle.BackColor = Color.Blue;
				g.Rows[2].Cells[2].BackColor = Color.Yellow;
				GridHost.Pump(100);
				Func<int, int, Color> at = (r, c) => {
					using (var bmp = h.Snapshot()) {
						var x = g.Rows[r].Cells[c];
						// Right end of the cell, away from its text and grid lines.
						int px = 2 + (c + 1) * g.Cols[0].Width - 6, py = BoundsY(h, r);
						return bmp.GetPixel(px, py);
					}
				};
				Assert.Equal(Color.Red.ToArgb(), at(0, 0).ToArgb());
				Assert.Equal(Color.Lime.ToArgb(), at(0, 1).ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), at(1, 1).ToArgb());
				Assert.Equal(Color.Yellow.ToArgb(), at(2, 2).ToArgb());
				g.Rows[2].Cells[2].BackColor = g.Rows[2].CellStyle.BackColor;
				Assert.Equal(Color.Red.ToArgb(), at(2, 2).ToArgb());
			}
		}

		// Middle of a row, measured below the header from the row heights.
		internal static int BoundsY(GridHost h, int row)
		{
			int y = 1 + h.Grid.Font.Height + 6;
			for (int r = 0; r < row; r++) y += h.Grid.Rows[r].Height;
			return y + h.Grid.Rows[row].Height / 2;
		}

		[Fact]
		public void ShownGridPaintsWhileAWorkerChangesItUnderTheLock()
		{
			using (var h = new GridHost(3, 10)) {
				var g = h.Grid;
				var worker = new Thread(() => {
					for (int i = 0; i < 200; i++)
						lock (g) {
							var r = g.Rows.Add();
							r.Cells[0].Value = i;
							g.Rows[i % 10].Cells[1].BackColor = Color.Orange;
						}
				});
				worker.Start();
				while (worker.IsAlive) GridHost.Pump(20);
				GridHost.Pump(200);
				g.Refresh();
				Assert.Equal(210, g.Rows.Count);
				Assert.True(g.VScrollBar.Visible);
			}
		}
	}
}
