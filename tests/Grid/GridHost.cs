using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using EvteRio.Windows.iGridLib;

namespace Tests.Grid
{
	/// <summary>A shown form holding one grid, set up the way Form1.addTab does it.</summary>
	internal sealed class GridHost : IDisposable
	{
		public readonly Form Form;
		public readonly iGrid Grid;

		public GridHost(int cols = 3, int rows = 0)
		{
			Form = new Form { Width = 420, Height = 320, StartPosition = FormStartPosition.Manual, Location = new Point(520, 40) };
			Grid = new iGrid { Dock = DockStyle.Fill, ReadOnly = true, RowMode = true, SelectionMode = iGSelectionMode.MultiExtended };
			Grid.Parent = Form;
			for (int c = 0; c < cols; c++)
				Grid.Cols.Add("c" + c, "Col" + c);
			Grid.Rows.AddRange(rows);
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < cols; c++)
					Grid.Rows[r].Cells[c].Value = r * 10 + c;
			Form.Show();
			Pump(300);
		}

		public static void Pump(int ms)
		{
			var sw = Stopwatch.StartNew();
			do {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			} while (sw.ElapsedMilliseconds < ms);
		}

		/// <summary>Runs xdotool, the way a user's mouse and keyboard reach the grid under Xvfb.</summary>
		public static void Xdo(string args)
		{
			using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
				p.WaitForExit(10000);
			Pump(200);
		}

		public void Dispose() { Form.Dispose(); }
	}
}
