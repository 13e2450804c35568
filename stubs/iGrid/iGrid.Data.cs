// Stands in for the missing rest of the iGrid control: fields, events, data storage, selection and sorting.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
	public partial class iGrid
	{
		#region Defaults
		internal static readonly Color cDefaultBackColor = SystemColors.Window, cDefaultForeColor = SystemColors.WindowText,
			cDefaultBorderColor = SystemColors.ControlDark, cDefaultForeColorDisabled = SystemColors.GrayText,
			cDefaultBackColorEvenRows = Color.Empty, cDefaultBackColorOddRows = Color.Empty,
			cDefaultFocusRectColor1 = Color.Black, cDefaultFocusRectColor2 = Color.White,
			cDefaultSelCellsBackColor = SystemColors.Highlight, cDefaultSelCellsForeColor = SystemColors.HighlightText,
			cDefaultSelCellsBackColorNoFocus = SystemColors.Control, cDefaultSelCellsForeColorNoFocus = SystemColors.ControlText,
			cDefaultSelRowsBackColor = Color.Empty, cDefaultSelRowsForeColor = Color.Empty,
			cDefaultSelRowsBackColorNoFocus = Color.Empty, cDefaultSelRowsForeColorNoFocus = Color.Empty,
			cDefaultCurCellBackColor = Color.Empty, cDefaultCurCellForeColor = Color.Empty;
		// HTBOTTOMLEFT: the size box corner in right-to-left layout.
		internal const int cDefaultVScrollSmallChange = 16;
		#endregion

		#region Fields
		internal int fColCount, fRowCount;
		internal bool fRowMode;
		private int fRedrawCounter;
		private bool fDisposed, fDoNotFocusOnMouseDown, fUnregisteredStringWasDrawn, fIsAutoScrollCapture;
		private char fPasswordChar, fPasswordCharEffective;
		private Font fHeaderFont;
		private iGCellStyle[] fAutoGroupRowLevelStyles = { new iGCellStyle() };
		private iGCol fRowTextColObject;
		private iGCellCollection fCellCollection;
		private iGRowPattern fDefaultRow = new iGRowPattern();
		private iGColPattern fDefaultCol = new iGColPattern();
		private iGDefaultAutoGroupRow fDefaultAutoGroupRow;
		private iGControlPaintStyle fCellControlPaintStyle, fHeaderControlPaintStyle, fCustomControlPaint;
		private IDisposable fManagerDropDown, fSearchAsTypeObject;
		private Pen fTreeBranchPen;
		private iGUIStrings fUIStrings;
		private iGLayout fLayout;
		private ToolTip fGridToolTip;
		private string fToolTipTextForCell;
		private iGHighlightSelCellItems fHighlightSelCellItems;
		private iGRowSelectionInCellModeTypes fRowSelectionInCellMode;
		private bool fRowModeHasCurCell, fSelectInvisibleCells;
		private readonly List<iGCell> fSelectedCells = new List<iGCell>();
		private readonly List<iGRowData> fSelectedRows = new List<iGRowData>();
		private iGSelectedCellsCollection fSelectedCellsPublicCollection;
		private iGSelectedRowsCollection fSelectedRowsPublicCollection;
		private iGRowData fCurRowData;
		private iGColCollection fColCollection;
		private iGRowCollection fRowCollection;
		private iGGridLines fGridLines;
		private bool fReadOnly;
		private iGGroupBox fGroupBoxObject;
		private iGFrozenArea fFrozenArea;
		private iGScrollBarSettings fScrollBarSettings;
		private iGScrollBar fVScrollObject, fHScrollObject;
		private iGSortObject fSortObject, fGroupObject;
		private bool fStaySorted, fSortByLevels, fSortFrozenRows, fScrollGroupRows, fGroupBoxVisible, fAutoResizeCols;
		internal int fFrozenRowCount, fFrozenRowsHeight, fFrozenColsWidth;
		#endregion

		#region Events (backing fields of the fragments' events, and the field events they raise)
		private iGSelectionStartEndChangeEventHandler fSelectionStartChange, fSelectionEndChange;
		private iGSelectionChangingEventHandler fSelectionChanging;
		private EventHandler fCurCellChanged, fCurRowChanged, fSelectionChanged;
		private iGCurCellChangeRequestEventHandler fCurCellChangeRequest;
		private iGCurRowChangeRequestEventHandler fCurRowChangeRequest;
		private iGAdjustTreeButtonLocationEventHandler fAdjustTreeButtonLocation;
		private EventHandler fVScrollBarWidthChanged, fHScrollBarHeightChanged, fVScrollBarVisibleChanged, fHScrollBarVisibleChanged, fVScrollBarValueChanged, fHScrollBarValueChanged;
		private iGScrollEventHandler fVScrollBarScroll, fHScrollBarScroll;
		private iGScrollBarCustomButtonDrawEventHandler fVScrollBarCustomButtonDrawForeground, fVScrollBarCustomButtonDrawBackground;
		private iGScrollBarCustomButtonMouseDownUpEventHandler fVScrollBarCustomButtonMouseDown, fVScrollBarCustomButtonMouseUp;
		private iGScrollBarCustomButtonMouseEnterLeaveEventHandler fVScrollBarCustomButtonMouseEnter, fVScrollBarCustomButtonMouseLeave;
		private iGColHdrMouseDownEventHandler fColHdrMouseDown;
		private iGColHdrMouseUpEventHandler fColHdrMouseUp;
		private iGColHdrMouseEnterLeaveEventHandler fColHdrMouseEnter, fColHdrMouseLeave;
		private iGColHdrMouseMoveEventHandler fColHdrMouseMove;
		private iGColDividerDoubleClickEventHandler fColDividerDoubleClick;
		private iGColWidthEventHandler fColWidthStartChange, fColWidthEndChange, fColWidthChanging;
		private iGColHdrStartDragEventHandler fColHdrStartDrag;
		private iGColHdrEndDragEventHandler fColHdrEndDrag, fColHdrDragging;
		private iGCellMouseDownEventHandler fCellMouseDown;
		private iGCellMouseUpEventHandler fCellMouseUp;
		private iGCellMouseEnterLeaveEventHandler fCellMouseEnter, fCellMouseLeave;
		private iGCellDoubleClickEventHandler fCellDoubleClick;
		private iGCellClickEventHandler fCellClick;
		private iGCellMouseMoveEventHandler fCellMouseMove;
		private iGEllipsisButtonClickEventHandler fCellEllipsisButtonClick;
		private iGRowHdrMouseDownEventHandler fRowHdrMouseDown;
		private iGRowHdrMouseUpEventHandler fRowHdrMouseUp;
		private iGRowHdrMouseEnterLeaveEventHandler fRowHdrMouseEnter, fRowHdrMouseLeave;
		private iGRowHdrDoubleClickEventHandler fRowHdrDoubleClick;
		private iGRowHdrClickEventHandler fRowHdrClick;
		private iGRowHeightEventHandler fRowHeightStartChange, fRowHeightChanging, fRowHeightEndChange;

		public event iGRowHdrMouseMoveEventHandler RowHdrMouseMove;
		public event iGRequestRowResizeEventHandler RequestRowResize;
		public event iGRowDividerDoubleClickEventHandler RowDividerDoubleClick;
		public event iGRowHeightEventHandler RowHeightStartChange { add { fRowHeightStartChange += value; } remove { fRowHeightStartChange -= value; } }
		public event iGRowHeightEventHandler RowHeightChanging { add { fRowHeightChanging += value; } remove { fRowHeightChanging -= value; } }
		public event iGRowHeightEventHandler RowHeightEndChange { add { fRowHeightEndChange += value; } remove { fRowHeightEndChange -= value; } }
		public event EventHandler BeforeContentsSorted;
		public event EventHandler AfterContentsSorted;
		public event iGCellDynamicContentsEventHandler CellDynamicContents;
		public event iGRequestColHdrToolTipTextEventHandler RequestColHdrToolTipText;
		#endregion

		#region Public surface
		[Browsable(false)] public iGColCollection Cols { get { return fColCollection; } }
		[Browsable(false)] public iGRowCollection Rows { get { return fRowCollection; } }
		public iGGridLines GridLines { get { return fGridLines; } }
		public int PageCapacity { get { return fPageCapacity; } set { fPageCapacity = Math.Max(1, value); } }
		/// <summary>The grid has no in-place editor, so it is always read-only; the flag is kept for callers.</summary>
		public bool ReadOnly { get { return fReadOnly; } set { fReadOnly = value; } }
		public bool HeaderVisible { get { return fHeaderVisible; } set { fHeaderVisible = value; OnLayoutChanged(); } }
		public void Sort()
		{
			lock (this)
			{
				AdjustSortObject();
				if (fSortObject.Count == 0 || fRowCount < 2)
					return;
				var rows = new iGRowData[fRowCount];
				for (int i = 0; i < fRowCount; i++) rows[i] = fRowsMap[i].Row;
				var sorted = rows.OrderBy(r => r, Comparer<iGRowData>.Create(CompareRows)).ToArray();
				for (int i = 0; i < sorted.Length; i++) { fRowsMap[i].Row = sorted[i]; sorted[i].Index = i; }
				AfterRowsMoved();
			}
		}
		#endregion

		private void InitializeData()
		{
			fColCollection = new iGColCollection(this);
			fRowCollection = new iGRowCollection(this);
			fCellCollection = new iGCellCollection(this);
			fGridLines = new iGGridLines(this);
			fSortObject = new iGSortObject(0, this, false);
			// Internal column 0 is the extra column (the row text column), never shown as a normal column.
			fRowTextColObject = new iGCol(this, AddColInternal(null, null));
			fColDatas[0].Width = 0;
			fDefaultRow.Height = fDefaultRow.NormalCellHeight = GetPreferredRowHeight(true, false);
			fRowsMap = new iGRowNavigator[Math.Max(fRowsMap.Length, fPageCapacity)];
			fCursorRowResize = Cursors.HSplit;
			fTimerAutoScrollSetCapture = new Timer { Interval = 100 };
			fTimerAutoScrollSetCapture.Tick += fTimerAutoScrollSetCapture_Tick;
			fTimerAutoScroll = new Timer { Interval = 50 };
			fTimerAutoScroll.Tick += (s, e) => DoAutoScrollStep();
		}

		#region Columns
		internal int AddColInternal(string key, string text)
		{
			if (fColCount == fColDatas.Length)
			{
				Array.Resize(ref fColDatas, fColCount * 2);
				Array.Resize(ref fColsMap, fColCount * 2);
			}
			var d = new iGColData { Index = fColCount, Order = fColCount, Text = text, Width = fDefaultCol.Width,
				CellStyle = new iGCellStyle(), ColHdrStyle = new iGColHdrStyle() };
			fColKeys.Set(null, key, d);
			d.Key = key;
			fColDatas[fColCount] = d;
			fColsMap[fColCount] = fColCount;
			fColCount++;
			OnLayoutChanged();
			return d.Index;
		}

		internal void ClearColsInternal()
		{
			for (int i = 1; i < fColCount; i++) fColDatas[i] = null;
			fColCount = 1;
			fColKeys.Clear();
			for (int i = 0; i < fRowCount; i++) fRowsMap[i].Row.Cells = new iGCellData[0];
			fSelectedCells.Clear();
			fSortObject.Clear();
			fCurCell = iGCellNavigator.Empty;
			fMouseData = iGMouseEventsData.Empty;
			OnLayoutChanged();
		}

		internal void SetColOrder(iGColData col, int order)
		{
			lock (this)
			{
				if (order < 1 || order >= fColCount) throw new ArgumentOutOfRangeException();
				var list = new List<int>();
				for (int i = 0; i < fColCount; i++) if (fColsMap[i] != col.Index) list.Add(fColsMap[i]);
				list.Insert(order, col.Index);
				for (int i = 0; i < fColCount; i++) { fColsMap[i] = list[i]; fColDatas[list[i]].Order = i; }
			}
			OnLayoutChanged();
		}

		internal iGColData GetColDataInternal(int colIndex) { return fColDatas[colIndex]; }
		private int GetColIndex(int colOrder) { return fColsMap[colOrder]; }
		private bool IsExtraCol(int colIndex) { return colIndex == 0; }
		private bool CanSeparateCols(int colIndex1, int colIndex2, iGSpanCols spanCols) { return true; }
		private iGColHdrData GetColHdrDataInternal(int rowIndex, int colIndex)
		{
			var d = fColDatas[colIndex];
			return new iGColHdrData { Value = d.Text, ImageIndex = -1, Style = d.ColHdrStyle };
		}
		private int GetColIndexOfColHdr(bool isHeaderExtraCell, bool isRowHdrHdr, int rowIndex, int colOrder) { return fColsMap[colOrder]; }
		private iGColHdrKind GetColHdrKind(bool isHeaderExtraCell, bool isRowHdrHdr, int colOrder)
		{
			return isRowHdrHdr ? iGColHdrKind.RowHdrHdr : isHeaderExtraCell ? iGColHdrKind.ExtraCell : iGColHdrKind.Normal;
		}
		#endregion

		#region Rows and cells
		internal iGRowData GetRowDataInternal(int rowIndex)
		{
			CheckRowIndex(rowIndex);
			return fRowsMap[rowIndex].Row;
		}
		private void CheckRowIndex(int rowIndex)
		{
			if (rowIndex < 0 || rowIndex >= fRowCount) throw new ArgumentOutOfRangeException(nameof(rowIndex));
		}
		private bool IsRowVisible(bool visible, bool parentExpanded) { return visible && parentExpanded; }
		/// <summary>
		/// Always 0 in this stub, so no row is ever counted as a group row, whereas the iGrid
		/// library does produce group rows when its contents are grouped.
		/// </summary>
		private int GetGroupRowCount() { return 0; }

		internal iGCellData GetCellData(iGRowData row, int colIndex, bool create)
		{
			var cells = row.Cells;
			if (colIndex < cells.Length && cells[colIndex] != null) return cells[colIndex];
			if (!create) return null;
			lock (this)
			{
				if (colIndex >= fColCount) throw new ArgumentOutOfRangeException("colIndex");
				if (row.Cells.Length < fColCount) Array.Resize(ref row.Cells, fColCount);
				return row.Cells[colIndex] ?? (row.Cells[colIndex] = new iGCellData());
			}
		}
		private iGCellData GetCellDataInternal(int rowIndex, int colIndex)
		{
			return GetCellData(GetRowDataInternal(rowIndex), colIndex, false) ?? new iGCellData();
		}
		private void GetRowCells(int rowIndex, iGCellData[] cells)
		{
			var row = GetRowDataInternal(rowIndex);
			for (int i = 0; i < cells.Length && i < fColCount; i++) cells[i] = GetCellData(row, i, false);
		}

		internal void InsertRowsInternal(int index, int count)
		{
			if (index < 0 || index > fRowCount || count < 0) throw new ArgumentOutOfRangeException();
			if (fRowCount + count > fRowsMap.Length)
				Array.Resize(ref fRowsMap, Math.Max(fRowCount + count, fRowsMap.Length * 2));
			Array.Copy(fRowsMap, index, fRowsMap, index + count, fRowCount - index);
			for (int i = 0; i < count; i++)
				fRowsMap[index + i].Row = new iGRowData { Height = fDefaultRow.Height };
			fRowCount += count;
			for (int i = index; i < fRowCount; i++) fRowsMap[i].Row.Index = i;
			fTotalRowsHeight += count * fDefaultRow.Height;
			if (index <= fFirstVisibleOnScreenRowIndex) NullFirstVisibleOnScreenRow();
			AfterRowsMoved();
		}

		internal void RemoveRowsInternal(int index, int count)
		{
			if (index < 0 || count < 0 || index + count > fRowCount) throw new ArgumentOutOfRangeException();
			for (int i = index; i < index + count; i++)
			{
				var r = fRowsMap[i].Row;
				if (r.Key != null) fRowKeys.Set(r.Key, null, r);
				if (IsRowVisible(r.Visible, r.ParentExpanded)) fTotalRowsHeight -= r.Height;
				r.Index = -1;
			}
			Array.Copy(fRowsMap, index + count, fRowsMap, index, fRowCount - index - count);
			fRowCount -= count;
			Array.Clear(fRowsMap, fRowCount, count);
			for (int i = index; i < fRowCount; i++) fRowsMap[i].Row.Index = i;
			fSelectedRows.RemoveAll(r => r.Index < 0);
			fSelectedCells.RemoveAll(c => c.fRow.Index < 0);
			if (fMouseData.RowIndex >= index && !IsAutoScroll()) fMouseData = iGMouseEventsData.Empty;
			NullFirstVisibleOnScreenRow();
			AfterRowsMoved();
		}

		/// <summary>Moves count rows from index from so that they start at index to of the resulting order.</summary>
		private void MoveRowsInternal(int from, int count, int to, bool redraw)
		{
			var moved = new iGRowNavigator[count];
			Array.Copy(fRowsMap, from, moved, 0, count);
			Array.Copy(fRowsMap, from + count, fRowsMap, from, fRowCount - from - count);
			Array.Copy(fRowsMap, to, fRowsMap, to + count, fRowCount - count - to);
			Array.Copy(moved, 0, fRowsMap, to, count);
			for (int i = 0; i < fRowCount; i++) fRowsMap[i].Row.Index = i;
			AfterRowsMoved();
		}

		/// <summary>The index of the first row outside [excludeFrom, excludeTo) that sorts after the given cells.</summary>
		private int GetRowBeforeToInsert(iGRowType type, iGCellStyle style, iGCellData[] cells, int excludeFrom, int excludeTo, bool unused)
		{
			var probe = new iGRowData { Cells = cells, Index = -1 };
			for (int i = 0; i < fRowCount; i++)
			{
				if (i >= excludeFrom && i < excludeTo) continue;
				if (CompareRows(probe, fRowsMap[i].Row) < 0) return i;
			}
			return fRowCount;
		}

		private void AfterRowsMoved()
		{
			if (fCurRowData != null)
			{
				if (fCurRowData.Index < 0) { fCurCell = iGCellNavigator.Empty; fCurRowData = null; }
				else fCurCell.RowIndex = fCurRowData.Index;
			}
			OnLayoutChanged();
		}

		internal void OnCellChanged(iGRowData row, iGColData col)
		{
			if (fStaySorted && row.Index >= 0 && fSortObject.fItems.Any(p => p.Key == col.Index))
			{
				lock (this)
				{
					int idx = row.Index;
					var cells = new iGCellData[fColCount];
					GetRowCells(idx, cells);
					int ins = GetRowBeforeToInsert(row.Type, row.CellStyle, cells, idx, idx + 1, false);
					MoveRowsInternal(idx, 1, ins > idx ? ins - 1 : ins, false);
				}
			}
			InvalidateAsync();
		}

		internal string GetCellText(iGRowData row, iGColData col)
		{
			var cell = GetCellData(row, col.Index, false);
			return FormatValue(cell?.Value, cell?.Style, row.CellStyle, col.CellStyle);
		}

		private string FormatValue(object value, iGStyleBase style, iGStyleBase rowStyle, iGStyleBase colStyle)
		{
			if (value == null || value == DBNull.Value) return "";
			string format = style?.FormatString ?? rowStyle?.FormatString ?? colStyle?.FormatString ?? fDefaultCol.CellStyle?.FormatString;
			if (string.IsNullOrEmpty(format)) return Convert.ToString(value);
			try { return string.Format(format, value); } catch (FormatException) { return Convert.ToString(value); }
		}

		private void GetCellContentsInternal(int rowIndex, int colIndex, bool isHeader, object cellValue, object cellAuxValue, int imageIndex,
			iGStyleBase style, iGStyleBase rowStyle, iGStyleBase columnStyle, out bool isNull, out string cellText,
			out bool hasCheckBox, out bool isChecked, out int checkSize, out ImageList imageListCheckBoxes)
		{
			isNull = cellValue == null || cellValue == DBNull.Value;
			cellText = isHeader ? Convert.ToString(cellValue) : FormatValue(cellValue, style, rowStyle, columnStyle);
			// In this stub no cell ever gets a check box, whereas the iGrid library can draw cells
			// with a check box.
			hasCheckBox = isChecked = false;
			checkSize = 0;
			imageListCheckBoxes = null;
		}

		/// <summary>Colours of a cell: cell, cell style, row, column, default column, then the control.</summary>
		private void GetCellColors(iGRowData row, iGColData col, iGCellData cell, out Color back, out Color fore)
		{
			back = First(cell?.BackColor, cell?.Style?.BackColor, row.CellStyle?.BackColor, col.CellStyle?.BackColor, fDefaultCol.CellStyle?.BackColor, fCellControlPaintStyle.BackColor);
			fore = First(cell?.ForeColor, cell?.Style?.ForeColor, row.CellStyle?.ForeColor, col.CellStyle?.ForeColor, fDefaultCol.CellStyle?.ForeColor, fCellControlPaintStyle.ForeColor);
		}
		private static Color First(params Color?[] colors)
		{
			foreach (var c in colors) if (c.HasValue && !c.Value.IsEmpty) return c.Value;
			return Color.Empty;
		}
		#endregion

		#region Sorting
		private void AdjustSortObject() { fSortObject.fItems.RemoveAll(p => p.Key >= fColCount || fColDatas[p.Key] == null); }

		private int CompareRows(iGRowData a, iGRowData b)
		{
			foreach (var p in fSortObject.fItems)
			{
				object va = p.Key < a.Cells.Length ? a.Cells[p.Key]?.Value : null;
				object vb = p.Key < b.Cells.Length ? b.Cells[p.Key]?.Value : null;
				int c = CompareValues(va, vb);
				if (c != 0) return p.Value == iGSortOrder.Descending ? -c : c;
			}
			return 0;
		}
		private static int CompareValues(object a, object b)
		{
			bool na = a == null || a == DBNull.Value, nb = b == null || b == DBNull.Value;
			if (na || nb) return na == nb ? 0 : na ? -1 : 1;
			if (a.GetType() == b.GetType() && a is IComparable ca) return ca.CompareTo(b);
			if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
			{
				try { return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)); } catch (Exception) { }
			}
			return string.CompareOrdinal(Convert.ToString(a), Convert.ToString(b));
		}

		/// <summary>A column header click: sort by that column, ascending first and the other way on the next click.</summary>
		private void SortByColHdrClick(int colIndex)
		{
			var col = fColDatas[colIndex];
			var order = col.SortOrder == iGSortOrder.Ascending ? iGSortOrder.Descending : iGSortOrder.Ascending;
			BeforeContentsSorted?.Invoke(this, EventArgs.Empty);
			lock (this)
			{
				for (int i = 0; i < fColCount; i++) fColDatas[i].SortOrder = iGSortOrder.None;
				col.SortOrder = order;
				fSortObject.Clear();
				fSortObject.fItems.Add(new KeyValuePair<int, iGSortOrder>(colIndex, order));
			}
			Sort();
			AfterContentsSorted?.Invoke(this, EventArgs.Empty);
			Invalidate();
		}
		#endregion

		#region Selection
		internal void SelectRowInternal(iGRowData row, bool selected)
		{
			lock (this)
			{
				if (row.Selected == selected) return;
				row.Selected = selected;
				if (selected) fSelectedRows.Add(row); else fSelectedRows.Remove(row);
			}
			InvalidateAsync();
			fSelectionChanged?.Invoke(this, EventArgs.Empty);
		}
		private void SelectCellInternal(iGRowData row, int colIndex, bool selected)
		{
			var cell = GetCellData(row, colIndex, selected);
			if (cell == null || cell.Selected == selected) return;
			cell.Selected = selected;
			if (selected) fSelectedCells.Add(new iGCell(this, row, fColDatas[colIndex]));
			else fSelectedCells.RemoveAll(c => c.fRow == row && c.fCol.Index == colIndex);
			Invalidate();
			fSelectionChanged?.Invoke(this, EventArgs.Empty);
		}
		internal void AdjustSelectedRowsCollection() { lock (this) fSelectedRows.Sort((a, b) => a.Index.CompareTo(b.Index)); }
		internal void AdjustSelectedCellsCollection() { lock (this) fSelectedCells.Sort((a, b) => a.RowIndex != b.RowIndex ? a.RowIndex.CompareTo(b.RowIndex) : a.fCol.Order.CompareTo(b.fCol.Order)); }

		public void SelectAllRows() { for (int i = 0; i < fRowCount; i++) SelectRowInternal(fRowsMap[i].Row, true); }
		public void DeselectAllRows() { foreach (var r in fSelectedRows.ToArray()) SelectRowInternal(r, false); }
		public void SelectAllCells()
		{
			if (fRowMode) { SelectAllRows(); return; }
			for (int i = 0; i < fRowCount; i++)
				for (int c = 1; c < fColCount; c++) SelectCellInternal(fRowsMap[i].Row, c, true);
		}
		public void DeselectAllCells()
		{
			if (fRowMode) { DeselectAllRows(); return; }
			foreach (var c in fSelectedCells.ToArray()) SelectCellInternal(c.fRow, c.fCol.Index, false);
		}
		private void AdjustSelectionOnModeChanged()
		{
			DeselectAllRows();
			foreach (var c in fSelectedCells.ToArray()) SelectCellInternal(c.fRow, c.fCol.Index, false);
			if (!fCurCell.IsEmpty) SelectCur(false);
		}
		private bool CanSelectRow(int rowIndex, bool unused)
		{
			var r = GetRowDataInternal(rowIndex);
			return IsRowVisible(r.Visible, r.ParentExpanded);
		}

		/// <summary>Selects the current cell or row: alone, or from the Shift anchor when extending.</summary>
		private void SelectCur(bool extend)
		{
			if (fCurCell.IsEmpty) return;
			bool multi = fSelectionMode == iGSelectionMode.MultiExtended;
			if (!extend || !multi || fBeginSelectWithShiftCell.IsEmpty)
			{
				fBeginSelectWithShiftCell = fCurCell;
				extend = false;
			}
			if (fSelectionMode == iGSelectionMode.MultiSimple) return;
			if (fRowMode) DeselectAllRows(); else DeselectAllCells();
			int r0 = extend ? Math.Min(fBeginSelectWithShiftCell.RowIndex, fCurCell.RowIndex) : fCurCell.RowIndex;
			int r1 = extend ? Math.Max(fBeginSelectWithShiftCell.RowIndex, fCurCell.RowIndex) : fCurCell.RowIndex;
			for (int r = r0; r <= r1 && r < fRowCount; r++)
			{
				if (fRowMode) SelectRowInternal(fRowsMap[r].Row, true);
				else SelectCellInternal(fRowsMap[r].Row, fCurCell.ColIndex, true);
			}
		}

		/// <summary>A click on a cell or row header: One and plain clicks select it alone, Ctrl toggles, Shift extends.</summary>
		private void ChangeSelectionOnClick(int rowIndex, int colIndex, Keys modifierKeys)
		{
			bool ctrl = (modifierKeys & Keys.Control) != 0, shift = (modifierKeys & Keys.Shift) != 0;
			SetCurCellInternal(rowIndex, colIndex, false);
			var row = GetRowDataInternal(rowIndex);
			if (fSelectionMode == iGSelectionMode.MultiSimple || (fSelectionMode == iGSelectionMode.MultiExtended && ctrl && !shift))
			{
				fBeginSelectWithShiftCell = fCurCell;
				if (fRowMode) SelectRowInternal(row, !row.Selected);
				else SelectCellInternal(row, colIndex, GetCellData(row, colIndex, false)?.Selected != true);
			}
			else
				SelectCur(shift);
		}
		private void ChangeSelectionAndCurCellOnRowHdrMouseDown(Keys modifierKeys)
		{
			int col = fCurCell.IsEmpty ? FirstVisibleColIndex() : fCurCell.ColIndex;
			if (col > 0) ChangeSelectionOnClick(fMouseData.RowIndex, col, modifierKeys);
		}
		private void ChangeSelectionOnRowHdrMouseUp() { }

		/// <summary>Sets the current cell by row and public column index; -1 clears it.</summary>
		public void SetCurCell(int rowIndex, int colIndex)
		{
			SetCurCellInternal(rowIndex, colIndex < 0 ? -1 : colIndex + 1, true);
		}
		public void SetCurRow(int rowIndex)
		{
			if (rowIndex < 0) { SetCurCellInternal(-1, -1, true); return; }
			SetCurCellInternal(rowIndex, fCurCell.IsEmpty ? FirstVisibleColIndex() : fCurCell.ColIndex, true);
		}
		private void SetCurCellInternal(int rowIndex, int colIndex, bool select)
		{
			var old = fCurCell;
			if (rowIndex < 0 || colIndex < 0)
			{
				fCurCell = iGCellNavigator.Empty;
				fCurRowData = null;
			}
			else
			{
				CheckRowIndex(rowIndex);
				if (colIndex >= fColCount) throw new ArgumentOutOfRangeException(nameof(colIndex));
				fCurCell = new iGCellNavigator(rowIndex, colIndex);
				fCurRowData = GetRowDataInternal(rowIndex);
				EnsureVisible(rowIndex, colIndex);
			}
			if (select) SelectCur(false);
			if (old.RowIndex != fCurCell.RowIndex || old.ColIndex != fCurCell.ColIndex)
			{
				Invalidate();
				fCurCellChanged?.Invoke(this, EventArgs.Empty);
				if (old.RowIndex != fCurCell.RowIndex) fCurRowChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		private int FirstVisibleColIndex()
		{
			for (int o = 1; o < fColCount; o++) if (fColDatas[fColsMap[o]].Visible) return fColsMap[o];
			return -1;
		}
		#endregion
	}
}
