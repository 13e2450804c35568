// Stands in for the missing rest of the iGrid control: layout, scroll bars and painting.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
	/// <summary>The row header strip at the left of the rows; hidden while its width is 0.</summary>
	public class iGRowHeader
	{
		private readonly iGrid fGrid;
		private int fWidth;
		internal iGRowHeader(iGrid grid) { fGrid = grid; }
		public bool Visible { get; set; } = true;
		public int Width { get { return fWidth; } set { fWidth = Math.Max(0, value); fGrid.OnLayoutChanged(); } }
		internal int GetWidth() { return Visible ? fWidth : 0; }
		internal void OnParentColorChanged() { }
		internal void OnSettingChange() { }
	}
	internal class iGVScrollBar : VScrollBar { internal void SetDefaultWidth() { Width = SystemInformation.VerticalScrollBarWidth; } }
	internal class iGHScrollBar : HScrollBar { internal void SetDefaultHeight() { Height = SystemInformation.HorizontalScrollBarHeight; } }

	public partial class iGrid
	{
		internal iGVScrollBar fVScrollBar;
		internal iGHScrollBar fHScrollBar;
		private iGRowHeader fRowHeader;
		internal int fFirstVisibleOnScreenRowIndex = -1, fFirstVisibleOnScreenRowY;
		private int fTotalRowsHeight, fHeaderHeight, fVisibleColsWidthPlusGroupObjectLevelArea;
		private volatile bool fRedrawPosted;
		// Set while the whole grid waits for its paint, so repeated changes invalidate once.
		private bool fInvalidated;

		public iGRowHeader RowHeader { get { return fRowHeader; } }

		private void InitializeScrollBars()
		{
			fVScrollBar = new iGVScrollBar { Visible = false, TabStop = false };
			fHScrollBar = new iGHScrollBar { Visible = false, TabStop = false };
			fVScrollBar.SetDefaultWidth();
			fHScrollBar.SetDefaultHeight();
			fVScrollBar.ValueChanged += (s, e) => { NullFirstVisibleOnScreenRow(); Invalidate(); fVScrollBarValueChanged?.Invoke(this, e); };
			fHScrollBar.ValueChanged += (s, e) => { Invalidate(); fHScrollBarValueChanged?.Invoke(this, e); };
			fVScrollBar.Scroll += (s, e) => fVScrollBarScroll?.Invoke(this, e);
			fHScrollBar.Scroll += (s, e) => fHScrollBarScroll?.Invoke(this, e);
			Controls.Add(fVScrollBar);
			Controls.Add(fHScrollBar);
		}
		private void InitializeRowHeader() { fRowHeader = new iGRowHeader(this); }

		#region Redraw from any thread
		/// <summary>Redraws; from another thread it posts one redraw and returns at once.</summary>
		internal void InvalidateAsync()
		{
			if (!fRedraw || !IsHandleCreated || IsDisposed) return;
			if (!InvokeRequired) { if (!fInvalidated) { fInvalidated = true; Invalidate(); } return; }
			if (fRedrawPosted) return;
			fRedrawPosted = true;
			try
			{
				BeginInvoke(new Action(() => { fRedrawPosted = false; AdjustScrollBars(); Invalidate(); }));
			}
			catch (InvalidOperationException) { fRedrawPosted = false; }
		}
		internal void OnLayoutChanged()
		{
			if (fRedraw && IsHandleCreated && !InvokeRequired) { AdjustScrollBars(); Invalidate(); }
			else InvalidateAsync();
		}
		private bool RedrawInternal
		{
			get { return fRedraw; }
			set { fRedraw = value; if (value) { AdjustScrollBars(); Invalidate(); } }
		}
		#endregion

		#region Geometry
		private int GetBorderSize() { return fBorderStyle == iGBorderStyle.None ? 0 : fBorderWidth; }
		/// <summary>
		/// Only the column header is counted here: the stub has no group box area above the header,
		/// which the iGrid control can show.
		/// </summary>
		private int GetHeaderWithGroupBoxAreaHeight() { return fHeaderVisible ? fHeaderHeight : 0; }
		private int GetPreferredRowHeight(bool cells, bool rowHdr) { return Font.Height + 4; }
		private void AutoHeightHeaderOnEvent(iGHdrAutoHeightFlags flags, bool force)
		{
			fHeaderHeight = (fHeaderFont ?? Font).Height + 6;
			OnLayoutChanged();
		}
		private void HeaderOnHandleCreated() { AutoHeightHeaderOnEvent(iGHdrAutoHeightFlags.OnContentsChange, true); }
		private int VScrollWidth { get { return fVScrollBar.Visible ? fVScrollBar.Width : 0; } }
		private int HScrollHeight { get { return fHScrollBar.Visible ? fHScrollBar.Height : 0; } }

		private Rectangle GetCellsAndRowHdrAreaBounds(bool unused)
		{
			int b = GetBorderSize(), top = b + GetHeaderWithGroupBoxAreaHeight();
			return new Rectangle(b, top, Math.Max(0, ClientSize.Width - 2 * b - VScrollWidth), Math.Max(0, ClientSize.Height - b - top - HScrollHeight));
		}
		private Rectangle GetCellsAreaBounds()
		{
			var r = GetCellsAndRowHdrAreaBounds(true);
			int w = fRowHeader.GetWidth();
			return new Rectangle(r.X + w, r.Y, Math.Max(0, r.Width - w), r.Height);
		}
		private int GetCellsAreaLeft_NoRightToLeft() { return GetBorderSize() + fRowHeader.GetWidth(); }
		private Rectangle GetRowHdrAreaBounds()
		{
			var r = GetCellsAndRowHdrAreaBounds(true);
			return new Rectangle(r.X, r.Y, Math.Min(r.Width, fRowHeader.GetWidth()), r.Height);
		}
		private int GetRowHdrAreaLeft() { return GetBorderSize(); }
		/// <summary>
		/// Always empty in this stub, so no columns are ever treated as frozen, whereas the iGrid
		/// control can keep columns fixed at the left while the rest scroll.
		/// </summary>
		private Rectangle GetFrozenColsAreaBounds() { return Rectangle.Empty; }
		private Rectangle GetRowHdrBounds(int rowIndex)
		{
			return new Rectangle(GetRowHdrAreaLeft(), RowToY(rowIndex), fRowHeader.GetWidth(), GetRowDataInternal(rowIndex).Height);
		}

		/// <summary>Finds the first row at or below the vertical scroll position, walking from the cached row.</summary>
		private void EnsureFirstVisibleRow()
		{
			int target = fVScrollBar.Value;
			if (fFirstVisibleOnScreenRowIndex < 0 || fFirstVisibleOnScreenRowIndex >= fRowCount)
			{
				fFirstVisibleOnScreenRowIndex = 0;
				fFirstVisibleOnScreenRowY = 0;
			}
			int i = fFirstVisibleOnScreenRowIndex, y = fFirstVisibleOnScreenRowY;
			while (i > 0 && y > target) { i--; y -= VisibleHeight(i); }
			while (i < fRowCount - 1 && y + VisibleHeight(i) <= target) { y += VisibleHeight(i); i++; }
			fFirstVisibleOnScreenRowIndex = i;
			fFirstVisibleOnScreenRowY = y;
		}
		private int VisibleHeight(int rowIndex)
		{
			var r = fRowsMap[rowIndex].Row;
			return IsRowVisible(r.Visible, r.ParentExpanded) ? r.Height : 0;
		}
		private void AdjustFirstVisibleOnScreenRow_Plus(int delta) { EnsureFirstVisibleRow(); }
		private void AdjustFirstVisibleOnScreenRow_Minus(int delta) { EnsureFirstVisibleRow(); }
		private void NullFirstVisibleOnScreenRow() { fFirstVisibleOnScreenRowIndex = -1; fFirstVisibleOnScreenRowY = 0; }
		private void NullVScrollBar() { fVScrollBar.Value = 0; }
		private bool IsScrollableVert() { return fVScrollBar.Visible; }

		/// <summary>Client y of the top of a row.</summary>
		private int RowToY(int rowIndex)
		{
			CheckRowIndex(rowIndex);
			EnsureFirstVisibleRow();
			int i = fFirstVisibleOnScreenRowIndex, y = fFirstVisibleOnScreenRowY;
			while (i < rowIndex) { y += VisibleHeight(i); i++; }
			while (i > rowIndex) { i--; y -= VisibleHeight(i); }
			return GetCellsAreaBounds().Y + y - fVScrollBar.Value;
		}

		/// <summary>The visible row under client y, with its top and height; false outside the rows.</summary>
		private bool GetRowFromY(int y, out int rowIndex, out int rowY, out int rowHeight)
		{
			rowIndex = rowY = rowHeight = -1;
			var area = GetCellsAreaBounds();
			if (y < area.Top || y >= area.Bottom || fRowCount == 0) return false;
			EnsureFirstVisibleRow();
			int ry = area.Y + fFirstVisibleOnScreenRowY - fVScrollBar.Value;
			for (int i = fFirstVisibleOnScreenRowIndex; i < fRowCount && ry < area.Bottom; i++)
			{
				int h = VisibleHeight(i);
				if (h > 0 && y >= ry && y < ry + h) { rowIndex = i; rowY = ry; rowHeight = h; return true; }
				ry += h;
			}
			return false;
		}

		/// <summary>Client x of a column by internal display order.</summary>
		private int ColOrderToX(int colOrder)
		{
			int x = GetCellsAreaBounds().X - fHScrollBar.Value;
			for (int o = 0; o < colOrder; o++)
			{
				var d = fColDatas[fColsMap[o]];
				if (d.Visible) x += d.Width;
			}
			return x;
		}
		internal Rectangle GetCellBounds(int rowIndex, int colOrder, bool unused)
		{
			var col = fColDatas[fColsMap[colOrder]];
			return new Rectangle(ColOrderToX(colOrder), RowToY(rowIndex), col.Visible ? col.Width : 0, GetRowDataInternal(rowIndex).Height);
		}
		/// <summary>Column display order under client x in the cells area, or -1.</summary>
		private int GetColOrderFromX(int x)
		{
			var area = GetCellsAreaBounds();
			if (x < area.Left || x >= area.Right) return -1;
			int cx = area.X - fHScrollBar.Value;
			for (int o = 1; o < fColCount; o++)
			{
				var d = fColDatas[fColsMap[o]];
				if (!d.Visible) continue;
				if (x >= cx && x < cx + d.Width) return o;
				cx += d.Width;
			}
			return -1;
		}
		private int VisibleRowsOnPage()
		{
			return Math.Max(1, GetCellsAreaBounds().Height / Math.Max(1, fDefaultRow.Height));
		}

		private void EnsureVisible(int rowIndex, int colIndex)
		{
			if (!IsHandleCreated) return;
			var area = GetCellsAreaBounds();
			int y = RowToY(rowIndex), h = GetRowDataInternal(rowIndex).Height;
			int v = fVScrollBar.Value;
			if (y < area.Top) v -= area.Top - y;
			else if (y + h > area.Bottom) v += Math.Min(y - area.Top, y + h - area.Bottom);
			SetScrollValue(fVScrollBar, v);
			var col = fColDatas[colIndex];
			int x = ColOrderToX(col.Order);
			int hv = fHScrollBar.Value;
			if (x < area.Left) hv -= area.Left - x;
			else if (x + col.Width > area.Right) hv += Math.Min(x - area.Left, x + col.Width - area.Right);
			SetScrollValue(fHScrollBar, hv);
		}
		private static void SetScrollValue(ScrollBar sb, int value)
		{
			int max = Math.Max(sb.Minimum, sb.Maximum - sb.LargeChange + 1);
			sb.Value = Math.Max(sb.Minimum, Math.Min(max, value));
		}
		#endregion

		#region Scroll bars
		/// <summary>Shows and sizes the scroll bars for the total height of the rows and width of the columns.</summary>
		private void AdjustScrollBars()
		{
			if (fVScrollBar == null) return;
			lock (this)
			{
				if (fHeaderHeight == 0) fHeaderHeight = (fHeaderFont ?? Font).Height + 6;
				int b = GetBorderSize();
				int width = 0;
				for (int i = 1; i < fColCount; i++) if (fColDatas[i].Visible) width += fColDatas[i].Width;
				fVisibleColsWidthPlusGroupObjectLevelArea = width;
				fLastVisibleRowIndex = -1;
				for (int i = fRowCount - 1; i >= 0; i--) if (VisibleHeight(i) > 0) { fLastVisibleRowIndex = i; break; }
				int areaW = ClientSize.Width - 2 * b - fRowHeader.GetWidth();
				int areaH = ClientSize.Height - 2 * b - GetHeaderWithGroupBoxAreaHeight();
				bool v = fTotalRowsHeight > areaH;
				bool h = width > areaW - (v ? fVScrollBar.Width : 0);
				if (h && !v) v = fTotalRowsHeight > areaH - fHScrollBar.Height;
				areaW -= v ? fVScrollBar.Width : 0;
				areaH -= h ? fHScrollBar.Height : 0;
				SetScrollRange(fVScrollBar, v, fTotalRowsHeight, areaH, fDefaultRow.Height, fVScrollBarVisibleChanged);
				SetScrollRange(fHScrollBar, h, width, areaW, 16, fHScrollBarVisibleChanged);
				LayoutVScrollBar(b, h);
				LayoutHScrollBar(b, v);
				if (fAutoResizeCols) DoAutoResizeCols(0, 0, false, true);
			}
		}
		private void SetScrollRange(ScrollBar sb, bool visible, int total, int page, int small, EventHandler visibleChanged)
		{
			page = Math.Max(1, page);
			sb.Minimum = 0;
			sb.Maximum = Math.Max(0, total - 1);
			sb.LargeChange = page;
			sb.SmallChange = Math.Max(1, small);
			SetScrollValue(sb, visible ? sb.Value : 0);
			if (sb.Visible != visible) { sb.Visible = visible; visibleChanged?.Invoke(this, EventArgs.Empty); }
		}
		private void LayoutVScrollBar(int borderSize, bool hScrollBarVisible)
		{
			fVScrollBar.Bounds = new Rectangle(ClientSize.Width - borderSize - fVScrollBar.Width, borderSize, fVScrollBar.Width,
				Math.Max(0, ClientSize.Height - 2 * borderSize - (hScrollBarVisible ? fHScrollBar.Height : 0)));
		}
		private void LayoutHScrollBar(int borderSize, bool vScrollBarVisible)
		{
			fHScrollBar.Bounds = new Rectangle(borderSize, ClientSize.Height - borderSize - fHScrollBar.Height,
				Math.Max(0, ClientSize.Width - 2 * borderSize - (vScrollBarVisible ? fVScrollBar.Width : 0)), fHScrollBar.Height);
		}
		private void OnVScrollBarWidthChanged(EventArgs e) { fVScrollBarWidthChanged?.Invoke(this, e); }
		private void OnHScrollBarHeightChanged(EventArgs e) { fHScrollBarHeightChanged?.Invoke(this, e); }
		private bool IsPointOverHScrollBar(int x, int y) { return fHScrollBar.Visible && fHScrollBar.Bounds.Contains(x, y); }
		private bool IsPointOverVScrollBar(int x, int y) { return fVScrollBar.Visible && fVScrollBar.Bounds.Contains(x, y); }
		private bool IsDrawSizeBox() { return fVScrollBar.Visible && fHScrollBar.Visible; }
		private Rectangle GetSizeBoxBounds() { return new Rectangle(fVScrollBar.Left, fHScrollBar.Top, fVScrollBar.Width, fHScrollBar.Height); }
		private bool IsPointOverSizeBox(int x, int y, bool unused) { return IsDrawSizeBox() && GetSizeBoxBounds().Contains(x, y); }
		private void DrawScrollBars(Graphics g)
		{
			// The bars are child controls and draw themselves; the corner between them is filled here.
			if (IsDrawSizeBox()) g.FillRectangle(SystemBrushes.Control, GetSizeBoxBounds());
		}
		#endregion

		#region Column widths
		/// <summary>Makes a column as wide as its header text and the longest cell texts.</summary>
		internal void AutoWidthCol(int colIndex)
		{
			lock (this)
			{
				var col = fColDatas[colIndex];
				int w = fAutoWidthColMode != iGAutoWidthColMode.Cells ? TextRenderer.MeasureText(col.Text ?? "", fHeaderFont ?? Font).Width : 0;
				if (fAutoWidthColMode != iGAutoWidthColMode.Header)
				{
					// Measuring every cell of a long table is slow; the longest texts by length stand for the rest.
					int maxLen = 0;
					var texts = new System.Collections.Generic.HashSet<string>();
					for (int i = 0; i < fRowCount; i++)
					{
						string t = GetCellText(fRowsMap[i].Row, col);
						if (t.Length > maxLen) { maxLen = t.Length; texts.RemoveWhere(x => x.Length < maxLen - 2); }
						if (t.Length >= maxLen - 2 && texts.Count < 64) texts.Add(t);
					}
					foreach (var t in texts) w = Math.Max(w, TextRenderer.MeasureText(t, Font).Width);
				}
				col.Width = w + 8;
			}
			OnLayoutChanged();
		}
		private void DoAutoResizeCols(bool unused1, bool unused2) { DoAutoResizeCols(0, 0, false, true); }
		/// <summary>With AutoResizeCols the visible columns share the width of the cells area in proportion.</summary>
		private void DoAutoResizeCols(int unused1, int unused2, bool unused3, bool unused4)
		{
			if (fVScrollBar == null) return;
			int area = ClientSize.Width - 2 * GetBorderSize() - fRowHeader.GetWidth() - VScrollWidth;
			var cols = Enumerable.Range(1, fColCount - 1).Select(i => fColDatas[i]).Where(c => c.Visible).ToList();
			int total = cols.Sum(c => c.Width);
			if (total <= 0 || area <= 0 || total == area) return;
			int left = area;
			for (int i = 0; i < cols.Count; i++)
			{
				int w = i == cols.Count - 1 ? left : cols[i].Width * area / total;
				cols[i].Width = Math.Max(1, w);
				left -= cols[i].Width;
			}
			fVisibleColsWidthPlusGroupObjectLevelArea = area;
			Invalidate();
		}
		private void NullOldColWidths() { }
		private void AutoHeightRow(int rowIndex) { SetRowHeight(rowIndex, GetPreferredRowHeight(true, true), true); }
		internal void SetRowHeight(int rowIndex, int height, bool unused)
		{
			lock (this)
			{
				var r = GetRowDataInternal(rowIndex);
				height = Math.Max(0, height);
				if (IsRowVisible(r.Visible, r.ParentExpanded)) fTotalRowsHeight += height - r.Height;
				r.Height = height;
				if (rowIndex < fFirstVisibleOnScreenRowIndex) NullFirstVisibleOnScreenRow();
			}
			OnLayoutChanged();
		}
		#endregion

		#region Painting
		private bool DrawCustomBackground { get { return true; } }
		private void DoCustomDrawBackground(Graphics g, Rectangle clip)
		{
			using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, clip);
		}
		private static Pen MakePen(iGPenStyle s) { return new Pen(s.Color, s.Width) { DashStyle = s.DashStyle }; }

		private void DrawCellsAndRowHdrs(Graphics g, int x, int y, int width, int height, Rectangle clip, bool rightToLeft)
		{
			fInvalidated = false;
			lock (this)
			{
				var area = GetCellsAndRowHdrAreaBounds(true);
				var cellsArea = GetCellsAreaBounds();
				var oldClip = g.Clip;
				g.SetClip(area);
				using (var bg = new SolidBrush(fCellControlPaintStyle.BackColor)) g.FillRectangle(bg, area);
				if (fRowCount > 0)
				{
					EnsureFirstVisibleRow();
					bool focused = Focused;
					Color selBack = fRowMode && !fSelRowsBackColor.IsEmpty ? fSelRowsBackColor : fSelCellsBackColor;
					Color selFore = fRowMode && !fSelRowsForeColor.IsEmpty ? fSelRowsForeColor : fSelCellsForeColor;
					if (!focused)
					{
						selBack = fRowMode && !fSelRowsBackColorNoFocus.IsEmpty ? fSelRowsBackColorNoFocus : fSelCellsBackColorNoFocus;
						selFore = fRowMode && !fSelRowsForeColorNoFocus.IsEmpty ? fSelRowsForeColorNoFocus : fSelCellsForeColorNoFocus;
					}
					var font = Font;
					using (var hPen = MakePen(fHGridLinesStyle))
					using (var vPen = MakePen(fVGridLinesStyle))
					{
						int ry = cellsArea.Y + fFirstVisibleOnScreenRowY - fVScrollBar.Value;
						for (int i = fFirstVisibleOnScreenRowIndex; i < fRowCount && ry < area.Bottom; i++)
						{
							var row = fRowsMap[i].Row;
							int rh = VisibleHeight(i);
							if (rh == 0) continue;
							// A row with row text shows its normal cells at the normal cell height and the
							// row text below them, from the column at fRowTextStartColNear to the last one.
							bool hasRowText = GetCellData(row, 0, false)?.Value != null;
							int nh = hasRowText ? Math.Min(rh, fDefaultRow.NormalCellHeight) : rh;
							int cx = cellsArea.X - fHScrollBar.Value, rowTextX = cx;
							for (int o = 1; o < fColCount; o++)
							{
								var col = fColDatas[fColsMap[o]];
								if (o == fRowTextStartColNear) rowTextX = cx;
								if (!col.Visible) continue;
								var r = new Rectangle(cx, ry, col.Width, nh);
								cx += col.Width;
								if (r.Right < cellsArea.Left || r.Left > cellsArea.Right) continue;
								DrawCell(g, font, row, col, r, selBack, selFore, focused, hPen, vPen);
							}
							if (hasRowText && rh > nh)
								DrawCell(g, font, row, fColDatas[0], new Rectangle(rowTextX, ry + nh, cx - rowTextX, rh - nh), selBack, selFore, focused, hPen, vPen);
							if (fRowMode && !fCurCell.IsEmpty && fCurCell.RowIndex == i && fFocusRect && focused)
								ControlPaint.DrawFocusRectangle(g, new Rectangle(cellsArea.X - fHScrollBar.Value, ry, cx - cellsArea.X + fHScrollBar.Value, rh));
							if (fRowHeader.GetWidth() > 0)
							{
								var hr = new Rectangle(area.X, ry, fRowHeader.GetWidth(), rh);
								g.FillRectangle(SystemBrushes.Control, hr);
								g.DrawLine(SystemPens.ControlDark, hr.Left, hr.Bottom - 1, hr.Right - 1, hr.Bottom - 1);
								g.DrawLine(SystemPens.ControlDark, hr.Right - 1, hr.Top, hr.Right - 1, hr.Bottom - 1);
							}
							ry += rh;
						}
					}
				}
				g.Clip = oldClip;
			}
		}

		private void DrawCell(Graphics g, Font font, iGRowData row, iGColData col, Rectangle r, Color selBack, Color selFore, bool focused, Pen hPen, Pen vPen)
		{
			var cell = GetCellData(row, col.Index, false);
			GetCellColors(row, col, cell, out Color back, out Color fore);
			bool selected = fRowMode ? row.Selected : cell?.Selected == true;
			bool isCur = !fCurCell.IsEmpty && fCurCell.RowIndex == row.Index && fCurCell.ColIndex == col.Index && !fRowMode;
			if (selected && fHighlightSelCells)
			{
				back = selBack;
				if (!selFore.IsEmpty) fore = selFore;
			}
			if (isCur && !fCurCellBackColor.IsEmpty) back = fCurCellBackColor;
			if (isCur && !fCurCellForeColor.IsEmpty) fore = fCurCellForeColor;
			using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
			string text = FormatValue(cell?.Value, cell?.Style, row.CellStyle, col.CellStyle);
			var handler = CellDynamicContents;
			if (handler != null)
			{
				var e = new iGCellDynamicContentsEventArgs(row.Index, col.Index - 1, text);
				handler(this, e);
				text = e.Text;
			}
			if (!string.IsNullOrEmpty(text))
				TextRenderer.DrawText(g, text, font, new Rectangle(r.X + 2, r.Y, r.Width - 4, r.Height), fore,
					TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
			if (fGridLinesMode == iGGridLinesMode.Both || fGridLinesMode == iGGridLinesMode.Horizontal)
				g.DrawLine(hPen, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
			if (fGridLinesMode == iGGridLinesMode.Both || fGridLinesMode == iGGridLinesMode.Vertical)
				g.DrawLine(vPen, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
			if (isCur && fFocusRect && focused)
				ControlPaint.DrawFocusRectangle(g, r);
		}

		private void DrawHeader(Graphics g, int x, int y, int width, int height, Rectangle clip, bool rightToLeft)
		{
			if (!fHeaderVisible) return;
			lock (this)
			{
				var hr = new Rectangle(x, y, Math.Max(0, width - VScrollWidth), fHeaderHeight);
				var oldClip = g.Clip;
				g.SetClip(hr);
				g.FillRectangle(SystemBrushes.Control, hr);
				int cx = x + fRowHeader.GetWidth() - fHScrollBar.Value;
				var font = fHeaderFont ?? Font;
				for (int o = 1; o < fColCount; o++)
				{
					var col = fColDatas[fColsMap[o]];
					if (!col.Visible) continue;
					var r = new Rectangle(cx, y, col.Width, fHeaderHeight);
					cx += col.Width;
					if (r.Right < hr.Left || r.Left > hr.Right) continue;
					Color back = First(col.ColHdrStyle?.BackColor, fDefaultCol.ColHdrStyle?.BackColor);
					Color fore = First(col.ColHdrStyle?.ForeColor, fDefaultCol.ColHdrStyle?.ForeColor, fHeaderForeColor, SystemColors.ControlText);
					if (!back.IsEmpty) using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
					bool pressed = fMouseData.Area == iGMouseArea.Header && fMouseData.ColOrder == o && fMouseData.State == iGControlState.Pressed;
					ControlPaint.DrawBorder3D(g, r, pressed ? Border3DStyle.SunkenOuter : Border3DStyle.RaisedInner);
					int arrow = col.SortOrder == iGSortOrder.None ? 0 : 12;
					TextRenderer.DrawText(g, col.Text ?? "", font, new Rectangle(r.X + 3, r.Y, r.Width - 6 - arrow, r.Height), fore,
						TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
					if (arrow > 0)
					{
						int ax = r.Right - 12, ay = r.Y + r.Height / 2;
						var pts = col.SortOrder == iGSortOrder.Ascending
							? new[] { new Point(ax, ay + 2), new Point(ax + 8, ay + 2), new Point(ax + 4, ay - 2) }
							: new[] { new Point(ax, ay - 2), new Point(ax + 8, ay - 2), new Point(ax + 4, ay + 2) };
						g.FillPolygon(SystemBrushes.ControlDark, pts);
					}
				}
				if (fRowHeader.GetWidth() > 0)
				{
					var corner = new Rectangle(x, y, fRowHeader.GetWidth(), fHeaderHeight);
					g.FillRectangle(SystemBrushes.Control, corner);
					ControlPaint.DrawBorder3D(g, corner, Border3DStyle.RaisedInner);
				}
				g.Clip = oldClip;
			}
		}

		private void DrawBorder(Graphics g, int x, int y, int width, int height)
		{
			int b = GetBorderSize();
			if (b <= 0) return;
			using (var pen = new Pen(fBorderColor, b) { Alignment = PenAlignment.Inset })
				g.DrawRectangle(pen, x, y, width - 1, height - 1);
		}

		private void DrawAutoScrollBitmap(Graphics g)
		{
			var bmp = GetAutoScrollCenterBitmap(((iGAutoScrollData)fMouseData.Tag).Direction);
			g.DrawImage(bmp, fMouseData.MousePos.X - bmp.Width / 2, fMouseData.MousePos.Y - bmp.Height / 2);
		}

		private void InvalidateCurrentCellOrRowIfNecessary() { if (fRedraw) Invalidate(); }
		private void InvalidateSelected() { Invalidate(); }
		private void InvalidateMouseDataCellOnHotChangedIfRequired() { if (!fMouseData.IsEmpty) Invalidate(fMouseData.Bounds); }
		private void InvalidateMouseDataCellOnPressChangedIfRequired() { if (!fMouseData.IsEmpty) Invalidate(fMouseData.Bounds); }
		private void OnThemeChanged() { Invalidate(); }
		#endregion
	}
}
