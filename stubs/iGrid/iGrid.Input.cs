// Stands in for the missing rest of the iGrid control: mouse and keyboard dispatch, hit testing, navigation and tooltips.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
	internal static class iGNativeMethods
	{
		private const int EM_GETPASSWORDCHAR = 0xD2;
		/// <summary>Answers the one message the grid sends (EM_GETPASSWORDCHAR) from the managed control.</summary>
		internal static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			// Where the text box has no password character, this stub returns a fixed character;
			// Win32 answers zero to EM_GETPASSWORDCHAR in that case.
			if (msg == EM_GETPASSWORDCHAR && Control.FromHandle(hWnd) is TextBox t)
				return new IntPtr(t.PasswordChar != '\0' ? t.PasswordChar : '\u25CF');
			// Any other message, or a handle that belongs to no managed TextBox, gets zero here
			// without ever reaching a window, whereas the Win32 SendMessage delivers every message
			// to the window procedure of hWnd.
			return IntPtr.Zero;
		}
	}

	public partial class iGrid
	{
		private Timer fTimerAutoScrollSetCapture, fTimerAutoScroll;
		private static Bitmap fAutoScrollCenterBitmap, fAutoScrollCenterBitmapHorz, fAutoScrollCenterBitmapVert;
		private Cursor fCursor, fCursorRowResize;
		private object fPressedSelection;

		#region Hit testing
		/// <summary>Updates the hover state for the pointer position and raises the enter, leave and move events.</summary>
		private void ProcessMouseMove(int x, int y, MouseButtons button)
		{
			if (IsAutoScroll()) { SetAutoScrollCursor(x, y); return; }
			if (!fMouseData.IsEmpty && fMouseData.State == iGControlState.Pressed)
			{
				switch (fMouseData.Area)
				{
					case iGMouseArea.RowHdr: ProcessRowHdrMouseMovePressed(x, y, button); return;
					case iGMouseArea.ResizeRow: ProcessRowResizeAreaMouseMovePressed(x, y); return;
					case iGMouseArea.Cells: ProcessCellMouseMovePressed(x, y); return;
					case iGMouseArea.Header: fMouseData.MousePos = new Point(x, y); return;
				}
			}
			if (GetRowToResize(x, y, out int rr, out int ry, out int rh, out int min, out int max))
			{
				ProcessRowResizeAreaMouseMove(x, y, rr, ry, rh, min, max, button);
				return;
			}
			if (fMouseData.Area == iGMouseArea.ResizeRow) { DoRowResizeAreaMouseLeave(); fMouseData = iGMouseEventsData.Empty; }
			if (IsPointOverRowHeader(x, y)) { ProcessRowHdrMouseMove(x, y, button); return; }
			int order = GetColOrderFromX(x);
			int b = GetBorderSize();
			if (fHeaderVisible && order > 0 && y >= b && y < b + fHeaderHeight) { ProcessColHdrMouseMove(x, y, order, button); return; }
			if (order > 0 && GetRowFromY(y, out int row, out int rowY, out int rowH)) { ProcessCellMouseMove(x, y, row, order, rowY, rowH, button); return; }
			LeaveMouseArea();
			fMouseData = iGMouseEventsData.Empty;
		}
		private void ProcessMouseMove()
		{
			var p = PointToClient(MousePosition);
			ProcessMouseMove(p.X, p.Y, MouseButtons.None);
		}

		private void LeaveMouseArea()
		{
			switch (fMouseData.Area)
			{
				case iGMouseArea.Header: DoColHdrMouseLeaveWrapper(); break;
				case iGMouseArea.Cells: DoCellMouseLeaveWrapper(); break;
				case iGMouseArea.RowHdr: DoRowHdrMouseLeave(); break;
				case iGMouseArea.ResizeRow: DoRowResizeAreaMouseLeave(); break;
			}
		}

		private void ProcessColHdrMouseMove(int x, int y, int order, MouseButtons button)
		{
			int colIndex = fColsMap[order];
			if (fMouseData.Area != iGMouseArea.Header || fMouseData.ColOrder != order)
			{
				LeaveMouseArea();
				var r = new Rectangle(ColOrderToX(order), GetBorderSize(), fColDatas[colIndex].Width, fHeaderHeight);
				fMouseData = new iGMouseEventsData(0, order, colIndex, 0, iGMouseArea.Header, iGControlState.Normal, r, new Point(x, y), null, false, iGElemControl.None, button);
				fColHdrDrawnHot = new iGColHdrNavigator(0, colIndex);
				fColHdrMouseEnter?.Invoke(this, new iGColHdrEventArgs(0, colIndex - 1));
				GridToolTipInitFromMouseData();
			}
			fMouseData.MousePos = new Point(x, y);
			fColHdrMouseMove?.Invoke(this, new iGColHdrEventArgs(0, colIndex - 1));
		}
		private void DoColHdrMouseLeaveWrapper()
		{
			fColHdrMouseLeave?.Invoke(this, new iGColHdrEventArgs(0, fMouseData.ColIndex - 1));
			fColHdrDrawnHot = iGColHdrNavigator.Empty;
			GridToolTipClear();
			Invalidate(fMouseData.Bounds);
		}

		private void ProcessCellMouseMove(int x, int y, int row, int order, int rowY, int rowH, MouseButtons button)
		{
			int colIndex = fColsMap[order];
			if (fMouseData.Area != iGMouseArea.Cells || fMouseData.RowIndex != row || fMouseData.ColOrder != order)
			{
				LeaveMouseArea();
				var r = new Rectangle(ColOrderToX(order), rowY, fColDatas[colIndex].Width, rowH);
				fMouseData = new iGMouseEventsData(row, order, colIndex, 0, iGMouseArea.Cells, iGControlState.Normal, r, new Point(x, y), null, false, iGElemControl.None, button);
				fCellMouseEnter?.Invoke(this, new iGCellEventArgs(row, colIndex - 1));
				GridToolTipInitFromMouseData();
			}
			fMouseData.MousePos = new Point(x, y);
			fCellMouseMove?.Invoke(this, new iGCellEventArgs(row, colIndex - 1));
		}
		private void DoCellMouseLeaveWrapper()
		{
			fCellMouseLeave?.Invoke(this, new iGCellEventArgs(fMouseData.RowIndex, fMouseData.ColIndex - 1));
			GridToolTipClear();
		}

		/// <summary>
		/// The fixed false and the two empty bodies below mean this stub has no drop-down list,
		/// cell editor or search-as-type to end, all of which the iGrid control provides.
		/// </summary>
		private bool IsAnyDropDownActive() { return false; }
		private void CancelAnyEdit() { }
		private void CancelSearchAsType() { }
		private void SetCursor(Cursor cursor)
		{
			fCursor = cursor;
			Cursor = cursor ?? Cursors.Default;
		}
		private void EmptyMouse()
		{
			if (IsAutoScroll()) { StopAutoScroll(); fTimerAutoScroll.Stop(); return; }
			LeaveMouseArea();
			fMouseData = iGMouseEventsData.Empty;
			fPressedSelection = null;
			SetCursor(null);
		}
		/// <summary>Ends auto-scroll, a row resize or a pressed selection; true when one was running.</summary>
		private bool StopAnyMouseAction(bool apply)
		{
			if (IsAutoScroll()) { fTimerAutoScroll.Stop(); fTimerAutoScrollSetCapture.Stop(); StopAutoScroll(); return true; }
			if (StopResizingRow(apply)) return true;
			if (fPressedSelection != null) { fPressedSelection = null; fMouseData.State = iGControlState.Normal; fMouseData.Button = MouseButtons.None; return true; }
			return false;
		}
		#endregion

		#region Pressed selection
		private bool GetCellAtPointForMousePressedSelection(int x, int y, int rowIndex, int colOrder, out int origRowIndex, out int origColIndex, out Rectangle origColBounds)
		{
			origRowIndex = origColIndex = -1;
			origColBounds = Rectangle.Empty;
			if (!GetRowFromY(y, out int row, out int ry, out int rh)) return false;
			int order = GetColOrderFromX(x);
			if (order < 0) order = fCurCell.IsEmpty ? 1 : fColDatas[fCurCell.ColIndex].Order;
			if (order < 1 || order >= fColCount) return false;
			origRowIndex = row;
			origColIndex = fColsMap[order];
			origColBounds = new Rectangle(ColOrderToX(order), ry, fColDatas[origColIndex].Width, rh);
			return true;
		}
		/// <summary>Starts extending the selection from the pressed row while the mouse moves with the button down.</summary>
		private bool StartMousePressedSelection(int x, int y, int rowIndex, int colOrder, Rectangle origRowBounds, int origRowIndex, int origColIndex, Rectangle origColBounds, MouseButtons button)
		{
			if (fSelectionMode == iGSelectionMode.One) return false;
			fPressedSelection = new object();
			fMouseData.Area = iGMouseArea.Cells;
			fSelectionStartChange?.Invoke(this, EventArgs.Empty);
			ProcessCellMouseMovePressed(x, y);
			return true;
		}
		private void ProcessCellMouseMovePressed(int x, int y)
		{
			fMouseData.MousePos = new Point(x, y);
			if (fMouseData.Button != MouseButtons.Left || fSelectionMode == iGSelectionMode.One) return;
			if (!GetCellAtPointForMousePressedSelection(x, y, fMouseData.RowIndex, fMouseData.ColOrder, out int row, out int col, out Rectangle b)) return;
			if (fCurCell.RowIndex == row && (fRowMode || fCurCell.ColIndex == col)) return;
			if (fPressedSelection == null) { fPressedSelection = new object(); fSelectionStartChange?.Invoke(this, EventArgs.Empty); }
			SetCurCellInternal(row, fRowMode ? fCurCell.ColIndex : col, false);
			SelectCur(true);
			fSelectionChanging?.Invoke(this, EventArgs.Empty);
		}
		#endregion

		#region Mouse overrides
		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Input reads rows that worker threads change under the same lock.
			lock (this)
			{
				ProcessMouseMove(e.X, e.Y, e.Button);
				base.OnMouseMove(e);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			lock (this)
			{
				if (!fDoNotFocusOnMouseDown && CanFocus) Focus();
				if (StopAnyMouseAction(false)) { base.OnMouseDown(e); return; }
				if (e.Button == MouseButtons.Middle)
				{
					StartAutoScroll(e.X, e.Y);
					base.OnMouseDown(e);
					return;
				}
				ProcessMouseMove(e.X, e.Y, MouseButtons.None);
				switch (fMouseData.Area)
				{
					case iGMouseArea.RowHdr: ProcessRowHdrMouseDown(e.X, e.Y, e.Button); break;
					case iGMouseArea.ResizeRow: ProcessRowResizeAreaMouseDown(e.X, e.Y, e.Button); break;
					case iGMouseArea.Header:
						fMouseData.State = iGControlState.Pressed;
						fMouseData.Button = e.Button;
						var he = new iGColHdrMouseDownEventArgs(0, fMouseData.ColIndex - 1, e.Button, ModifierKeys);
						fColHdrMouseDown?.Invoke(this, he);
						Invalidate(fMouseData.Bounds);
						break;
					case iGMouseArea.Cells:
						fMouseData.State = iGControlState.Pressed;
						fMouseData.Button = e.Button;
						fMouseData.MousePosWhenPressed = e.Location;
						var ce = new iGCellMouseDownEventArgs(fMouseData.RowIndex, fMouseData.ColIndex - 1, e.Button, fMouseData.Bounds, e.Location, ModifierKeys);
						fCellMouseDown?.Invoke(this, ce);
						if (ce.DoDefault && !fMouseData.IsEmpty && (e.Button == MouseButtons.Left || !IsSelected(fMouseData.RowIndex, fMouseData.ColIndex)))
							ChangeSelectionOnClick(fMouseData.RowIndex, fMouseData.ColIndex, ModifierKeys);
						break;
				}
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			lock (this)
			{
				if (IsAutoScroll())
				{
					// A middle click that did not move keeps auto-scroll on; capture is taken back after the release.
					if (e.Button == MouseButtons.Middle && !fIsAutoScrollCapture) fTimerAutoScrollSetCapture.Start();
					base.OnMouseUp(e);
					return;
				}
				switch (fMouseData.Area)
				{
					case iGMouseArea.RowHdr: ProcessRowHdrMouseUp(e.X, e.Y, e.Button); break;
					case iGMouseArea.ResizeRow: ProcessRowResizeAreaMouseUp(e.X, e.Y, e.Button); break;
					case iGMouseArea.Header:
						{
							var md = fMouseData;
							fColHdrMouseUp?.Invoke(this, new iGColHdrMouseDownEventArgs(0, md.ColIndex - 1, e.Button, ModifierKeys));
							fMouseData.State = iGControlState.Normal;
							Invalidate(md.Bounds);
							if (md.State == iGControlState.Pressed && e.Button == MouseButtons.Left && md.Bounds.Contains(e.Location))
							{
								var ce = new iGColHdrClickEventArgs(0, md.ColIndex - 1, ModifierKeys);
								ColHdrClick?.Invoke(this, ce);
								if (ce.DoDefault) SortByColHdrClick(md.ColIndex);
							}
							break;
						}
					case iGMouseArea.Cells:
						{
							var md = fMouseData;
							if (StopAnyMouseAction(true)) fSelectionEndChange?.Invoke(this, EventArgs.Empty);
							fMouseData.State = iGControlState.Normal;
							fCellMouseUp?.Invoke(this, new iGCellMouseDownEventArgs(md.RowIndex, md.ColIndex - 1, e.Button, md.Bounds, e.Location, ModifierKeys));
							if (md.State == iGControlState.Pressed && md.Bounds.Contains(e.Location))
								fCellClick?.Invoke(this, new iGCellClickEventArgs(md.RowIndex, md.ColIndex - 1, e.Button, ModifierKeys));
							break;
						}
				}
				base.OnMouseUp(e);
			}
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			lock (this)
			{
				switch (fMouseData.Area)
				{
					case iGMouseArea.RowHdr: ProcessRowHdrDoubleClick(); break;
					case iGMouseArea.ResizeRow: ProcessRowResizeAreaDoubleClick(); break;
					case iGMouseArea.Header: ColHdrDoubleClick?.Invoke(this, new iGColHdrEventArgs(0, fMouseData.ColIndex - 1)); break;
					case iGMouseArea.Cells: fCellDoubleClick?.Invoke(this, new iGCellEventArgs(fMouseData.RowIndex, fMouseData.ColIndex - 1)); break;
				}
				base.OnDoubleClick(e);
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			lock (this)
			{
				if (!IsAutoScroll() && fMouseData.State != iGControlState.Pressed) EmptyMouse();
				base.OnMouseLeave(e);
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (fVScrollBar.Visible)
				SetScrollValue(fVScrollBar, fVScrollBar.Value - Math.Sign(e.Delta) * SystemInformation.MouseWheelScrollLines * fDefaultRow.Height);
			base.OnMouseWheel(e);
		}

		private bool IsSelected(int rowIndex, int colIndex)
		{
			var row = GetRowDataInternal(rowIndex);
			return fRowMode ? row.Selected : GetCellData(row, colIndex, false)?.Selected == true;
		}
		#endregion

		#region Auto-scroll
		private void StartAutoScroll(int x, int y)
		{
			var dir = (fVScrollBar.Visible ? iGAutoScrollDirections.Vertical : 0) | (fHScrollBar.Visible ? iGAutoScrollDirections.Horizontal : 0);
			if (dir == 0) return;
			LeaveMouseArea();
			fMouseData = new iGMouseEventsData(-1, -1, -1, 0, iGMouseArea.Other, iGControlState.Normal, Rectangle.Empty, new Point(x, y), new iGAutoScrollData { Direction = dir }, false, iGElemControl.None, MouseButtons.Middle);
			SetAutoScrollCursor(x, y);
			fTimerAutoScroll.Start();
			Invalidate();
		}
		private void DoAutoScrollStep()
		{
			if (!IsAutoScroll()) { fTimerAutoScroll.Stop(); return; }
			var d = (iGAutoScrollData)fMouseData.Tag;
			if (d.DY != 0) SetScrollValue(fVScrollBar, fVScrollBar.Value + d.DY);
			if (d.DX != 0) SetScrollValue(fHScrollBar, fHScrollBar.Value + d.DX);
		}
		#endregion

		#region Keyboard and navigation
		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
				case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			lock (this)
			{
				base.OnKeyDown(e);
				if (e.Handled) return;
				bool shift = e.Shift, ctrl = e.Control;
				switch (e.KeyCode)
				{
					case Keys.Down: NextRowInternal(true, shift); break;
					case Keys.Up: PrevRowInternal(true, shift); break;
					case Keys.PageDown: NextPageInternal(true, shift); break;
					case Keys.PageUp: PrevPageInternal(true, shift); break;
					case Keys.Right: NextColInternal(false, true); break;
					case Keys.Left: PrevColInternal(false, true); break;
					case Keys.Home: if (ctrl || fRowMode) FirstRowInternal(true, shift); else FirstColInternal(true); break;
					case Keys.End: if (ctrl || fRowMode) LastRowInternal(true, shift); else LastColInternal(true); break;
					case Keys.A: if (ctrl && fSelectionMode != iGSelectionMode.One) SelectAllCells(); else return; break;
					default: return;
				}
				e.Handled = true;
			}
		}

		/// <summary>Moves the current cell to a row (clamped), selecting it or extending the selection with Shift.</summary>
		private void GoToRow(int rowIndex, bool select, bool extend)
		{
			if (fRowCount == 0) return;
			rowIndex = Math.Max(0, Math.Min(fRowCount - 1, rowIndex));
			int col = fCurCell.IsEmpty ? FirstVisibleColIndex() : fCurCell.ColIndex;
			if (col < 1) return;
			SetCurCellInternal(rowIndex, col, false);
			if (select) SelectCur(extend);
		}
		private int CurRowOr(int none) { return fCurCell.IsEmpty ? none : fCurCell.RowIndex; }
		private void NextRowInternal(bool select, bool extend) { GoToRow(CurRowOr(-1) + 1, select, extend); }
		private void PrevRowInternal(bool select, bool extend) { GoToRow(CurRowOr(1) - 1, select, extend); }
		private void NextPageInternal(bool select, bool extend) { GoToRow(CurRowOr(0) + VisibleRowsOnPage(), select, extend); }
		private void PrevPageInternal(bool select, bool extend) { GoToRow(CurRowOr(0) - VisibleRowsOnPage(), select, extend); }
		private void FirstRowInternal(bool select, bool extend) { GoToRow(0, select, extend); }
		private void LastRowInternal(bool select, bool extend) { GoToRow(fRowCount - 1, select, extend); }
		private void FirstRowColInternal(bool select, bool extend) { FirstColInternal(select); FirstRowInternal(select, extend); }
		private void LastRowColInternal(bool select, bool extend) { LastColInternal(select); LastRowInternal(select, extend); }
		/// <summary>Moves the current cell by step visible columns in display order.</summary>
		private void GoToColStep(int step, bool toEnd, bool select)
		{
			if (fRowCount == 0) return;
			int order = fCurCell.IsEmpty ? 0 : fColDatas[fCurCell.ColIndex].Order, found = -1;
			for (int o = toEnd ? (step > 0 ? 1 : fColCount - 1) : order + step; o >= 1 && o < fColCount; o += step)
				if (fColDatas[fColsMap[o]].Visible) { found = o; break; }
			if (found < 0) return;
			SetCurCellInternal(CurRowOr(0), fColsMap[found], select && !fRowMode);
		}
		private void NextColInternal(bool rightToLeft, bool select) { GoToColStep(rightToLeft ? -1 : 1, false, select); }
		private void PrevColInternal(bool rightToLeft, bool select) { GoToColStep(rightToLeft ? 1 : -1, false, select); }
		private void FirstColInternal(bool select) { GoToColStep(1, true, select); }
		private void LastColInternal(bool select) { GoToColStep(-1, true, select); }
		/// <summary>The grid shows no tree, so there is nothing to expand or collapse.</summary>
		private void ExpandCollapseAll(bool expand) { }
		#endregion

		#region Tooltips
		private void DoRequestColHdrToolTipText(int rowIndex, int colIndex, iGColHdrKind kind, ref string text)
		{
			var h = RequestColHdrToolTipText;
			if (h == null) return;
			var e = new iGRequestColHdrToolTipTextEventArgs(rowIndex, colIndex - 1, kind, text);
			h(this, e);
			text = e.Text;
		}
		// Nothing overrides a cell's own tooltip text: no caller asks for the cell tooltip event.
		private void DoRequestCellToolTipText(int rowIndex, int colIndex, ref string text)
		{
		}
		private bool IsCellPartClippedInternal(iGClippedCellParts parts, bool unused, int rowIndex, int colIndex, bool isHeader, bool isNull,
			string cellText, bool hasCheckBox, int checkSize, ImageList imageListCheckBoxes, iGStyleBase style, iGStyleBase rowStyle, iGStyleBase columnStyle)
		{
			if (isNull || string.IsNullOrEmpty(cellText) || (parts & iGClippedCellParts.Text) == 0) return false;
			var font = isHeader ? fHeaderFont ?? Font : Font;
			return TextRenderer.MeasureText(cellText, font).Width > fColDatas[colIndex].Width - 4;
		}
		private void GridToolTipSetTo(string text)
		{
			if (fGridToolTip.GetToolTip(this) != text) fGridToolTip.SetToolTip(this, text);
		}
		private void GridToolTipClear() { fGridToolTip.SetToolTip(this, null); }
		#endregion
	}
}
namespace EvteRio.Windows.iGridLib.Printing
{
	/// <summary>Stands in for the print manager of the iGrid control; Form1 only declares one.</summary>
	public class iGPrintManager : System.ComponentModel.Component { }
}
