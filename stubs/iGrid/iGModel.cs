// Stands in for the missing rest of the iGrid control: the data model (columns, rows, cells, styles, settings objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
	/// <summary>Colours and format shared by cell and column-header styles; Color.Empty inherits.</summary>
	public class iGStyleBase
	{
		public Color BackColor { get; set; } = Color.Empty;
		public Color ForeColor { get; set; } = Color.Empty;
		public string FormatString { get; set; }
		public Font Font { get; set; }
	}
	/// <summary>
	/// In this stub the cell and header styles hold only colours, a format string and a font. The
	/// library's styles carry further settings, such as text alignment.
	/// </summary>
	public class iGCellStyle : iGStyleBase { }
	public class iGColHdrStyle : iGStyleBase { }

	public class iGPenStyle
	{
		public iGPenStyle(Color color, int width, DashStyle dashStyle) { Color = color; Width = width; DashStyle = dashStyle; }
		public Color Color { get; set; }
		public int Width { get; set; }
		public DashStyle DashStyle { get; set; }
		public iGPenStyle Clone() { return new iGPenStyle(Color, Width, DashStyle); }
	}

	/// <summary>The grid lines of the cells (Form1 sets Horizontal and Vertical).</summary>
	public class iGGridLines
	{
		internal static readonly iGPenStyle cDefaultGridLineStyle = new iGPenStyle(SystemColors.ControlLight, 1, DashStyle.Solid);
		internal static readonly iGPenStyle cDefaultFrRowsSeparatingLineStyle = new iGPenStyle(SystemColors.ControlDark, 1, DashStyle.Solid);
		internal static readonly iGPenStyle cDefaultFrColsSeparatingLineStyle = new iGPenStyle(SystemColors.ControlDark, 1, DashStyle.Solid);
		internal static readonly iGPenStyle cDefaultGroupRows = new iGPenStyle(SystemColors.ControlDark, 1, DashStyle.Solid);
		private readonly iGrid fGrid;
		internal iGGridLines(iGrid grid) { fGrid = grid; }
		public iGPenStyle Horizontal { get { return fGrid.fHGridLinesStyle; } set { fGrid.fHGridLinesStyle = value ?? throw new ArgumentNullException(); fGrid.InvalidateAsync(); } }
		public iGPenStyle Vertical { get { return fGrid.fVGridLinesStyle; } set { fGrid.fVGridLinesStyle = value ?? throw new ArgumentNullException(); fGrid.InvalidateAsync(); } }
		public iGGridLinesMode Mode { get { return fGrid.fGridLinesMode; } set { fGrid.fGridLinesMode = value; fGrid.InvalidateAsync(); } }
	}
	public static class iGHeader
	{
		internal static readonly iGPenStyle cDefaultGridLinesStyle = new iGPenStyle(SystemColors.ControlDark, 1, DashStyle.Solid);
		internal static readonly iGPenStyle cDefaultSeparatingLine = new iGPenStyle(SystemColors.ControlDark, 1, DashStyle.Solid);
		internal static readonly Color cDefaultHotTrackForeColor = SystemColors.HotTrack;
	}
	public class iGGroupBox
	{
		internal static readonly Color cDefaultHintForeColor = SystemColors.GrayText, cDefaultHintBackColor = SystemColors.Control,
			cDefaultBackColor = SystemColors.ControlDark, cDefaultColHdrBorderColor = SystemColors.ControlDarkDark;
		internal iGGroupBox(iGrid grid) { }
	}
	public class iGControlPaintStyle
	{
		internal static readonly Color cDefaultBackColor = SystemColors.Window;
		public iGControlPaintStyle(bool useSystem) { }
		public Color BackColor { get; set; } = cDefaultBackColor;
		public Color ForeColor { get; set; } = SystemColors.WindowText;
		internal void OnSettingChange() { }
	}
	public class iGFrozenArea { internal iGFrozenArea(iGrid grid) { } }
	public class iGScrollBarSettings { internal iGScrollBarSettings(iGrid grid) { } }
	public class iGScrollBar
	{
		private readonly iGrid fGrid; private readonly bool fVert;
		internal iGScrollBar(iGrid grid, bool vertical) { fGrid = grid; fVert = vertical; }
		private ScrollBar Bar { get { return fVert ? (ScrollBar)fGrid.fVScrollBar : fGrid.fHScrollBar; } }
		public int Value { get { return Bar.Value; } set { Bar.Value = value; } }
		public int Maximum { get { return Bar.Maximum; } }
		public int LargeChange { get { return Bar.LargeChange; } }
		public bool Visible { get { return Bar.Visible; } }
	}
	public class iGDefaultAutoGroupRow
	{
		private readonly iGrid fGrid;
		internal iGDefaultAutoGroupRow(iGrid grid) { fGrid = grid; }
		public int Height { get { return fGrid.DefaultAutoGroupRowHeight; } set { fGrid.DefaultAutoGroupRowHeight = value; } }
	}
	public class iGRowPattern
	{
		public int Height { get; set; } = 17;
		public int NormalCellHeight { get; set; } = 17;
		public iGCellStyle CellStyle { get; set; }
	}
	public class iGDesignTimeDefaultRowPattern : iGRowPattern { internal iGDesignTimeDefaultRowPattern(iGrid grid) { } }
	public class iGColPattern
	{
		public int Width { get; set; } = 70;
		public iGCellStyle CellStyle { get; set; }
		public iGColHdrStyle ColHdrStyle { get; set; }
	}
	public class iGDesignTimeDefaultColPattern : iGColPattern { internal iGDesignTimeDefaultColPattern(iGrid grid) { } }
	internal class iGUIStrings { internal iGUIStrings(iGrid grid) { } }
	internal class iGLayout { internal iGLayout(iGrid grid) { } }
	internal class iGPage { }
	internal class iGSpanCols { }
	internal class iGAboutForm : Form { public iGAboutForm() { Text = "iGrid"; } }

	/// <summary>Keys of rows or columns mapped to their data; optionally unique.</summary>
	internal class iGKeysManager
	{
		private bool fCheckUnique;
		private readonly Dictionary<string, object> fMap = new Dictionary<string, object>();
		public iGKeysManager(bool checkUnique) { fCheckUnique = checkUnique; }
		public bool GetCheckUnique() { return fCheckUnique; }
		public void SetCheckUnique(bool value, int count) { fCheckUnique = value; }
		public void Set(string oldKey, string newKey, object item)
		{
			if (newKey != null && fCheckUnique && fMap.TryGetValue(newKey, out object o) && o != item)
				throw new ArgumentException("The key already exists");
			if (oldKey != null && fMap.TryGetValue(oldKey, out object cur) && cur == item)
				fMap.Remove(oldKey);
			if (newKey != null && !fMap.ContainsKey(newKey))
				fMap[newKey] = item;
		}
		public object Find(string key) { return key != null && fMap.TryGetValue(key, out object o) ? o : null; }
		public void Clear() { fMap.Clear(); }
	}

	/// <summary>One column: internal index and display order count the extra column 0.</summary>
	internal class iGColData
	{
		internal int Index, Order, Width = 70;
		internal string Key, Text;
		internal bool Visible = true;
		internal iGCellStyle CellStyle;
		internal iGColHdrStyle ColHdrStyle;
		internal iGSortOrder SortOrder;
	}
	internal struct iGColHdrData
	{
		internal object Value; internal int ImageIndex; internal iGStyleBase Style;
	}
	/// <summary>One row; Index follows the row as rows move.</summary>
	internal class iGRowData
	{
		internal int Index, Height = 17, Level;
		internal string Key;
		internal bool Visible = true, ParentExpanded = true, Selected;
		internal iGRowType Type;
		internal iGCellStyle CellStyle;
		internal iGCellData[] Cells = new iGCellData[0];
	}
	internal struct iGRowNavigator { internal iGRowData Row; }
	internal class iGCellData
	{
		internal object Value, AuxValue;
		internal int ImageIndex = -1;
		internal iGCellStyle Style;
		internal Color BackColor = Color.Empty, ForeColor = Color.Empty;
		internal Type ValueType;
		internal bool Selected;
	}

	public class iGCol
	{
		internal readonly iGrid fGrid; internal readonly iGColData fData;
		internal iGCol(iGrid grid, int colIndex) : this(grid, grid.fColDatas[colIndex]) { }
		internal iGCol(iGrid grid, iGColData data) { fGrid = grid; fData = data; }
		internal int fIndex { get { return fData.Index; } }
		public int Index { get { return fData.Index - 1; } }
		public string Key { get { return fData.Key; } set { fGrid.fColKeys.Set(fData.Key, value, fData); fData.Key = value; } }
		public string Text { get { return fData.Text; } set { fData.Text = value; fGrid.InvalidateAsync(); } }
		public bool Visible { get { return fData.Visible; } set { fData.Visible = value; fGrid.OnLayoutChanged(); } }
		public int Width { get { return fData.Width; } set { fData.Width = Math.Max(0, value); fGrid.OnLayoutChanged(); } }
		public int Order { get { return fData.Order - 1; } set { fGrid.SetColOrder(fData, value + 1); } }
		public iGCellStyle CellStyle { get { return fData.CellStyle; } set { fData.CellStyle = value; fGrid.InvalidateAsync(); } }
		public iGColHdrStyle ColHdrStyle { get { return fData.ColHdrStyle; } set { fData.ColHdrStyle = value; fGrid.InvalidateAsync(); } }
		public iGSortOrder SortOrder { get { return fData.SortOrder; } }
		public void AutoWidth() { fGrid.AutoWidthCol(fData.Index); }
	}
	public class iGColHdr
	{
		internal iGColHdr(iGrid grid, int rowIndex, int colIndex) { Col = new iGCol(grid, colIndex); }
		public iGCol Col { get; }
	}

	public class iGColCollection : IEnumerable
	{
		private readonly iGrid fGrid;
		internal iGColCollection(iGrid grid) { fGrid = grid; }
		public int Count { get { return fGrid.fColCount - 1; } }
		public iGCol this[int index]
		{
			get { if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(); return new iGCol(fGrid, index + 1); }
		}
		public iGCol this[string key]
		{
			get { var d = fGrid.fColKeys.Find(key) as iGColData; if (d == null) throw new ArgumentException("No column with key " + key); return new iGCol(fGrid, d); }
		}
		public bool KeyExists(string key) { return fGrid.fColKeys.Find(key) != null; }
		public iGCol Add(string key, string text) { lock (fGrid) return new iGCol(fGrid, fGrid.AddColInternal(key, text)); }
		public iGCol Add() { return Add(null, null); }
		public void Clear() { lock (fGrid) fGrid.ClearColsInternal(); }
		public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
	}

	public class iGRow
	{
		internal readonly iGrid fGrid; internal readonly iGRowData fData;
		internal iGRow(iGrid grid, int rowIndex) : this(grid, grid.GetRowDataInternal(rowIndex)) { }
		internal iGRow(iGrid grid, iGRowData data) { fGrid = grid; fData = data; }
		public int Index { get { return fData.Index; } }
		public string Key { get { return fData.Key; } set { lock (fGrid) { fGrid.fRowKeys.Set(fData.Key, value, fData); fData.Key = value; } } }
		public iGRowCellCollection Cells { get { return new iGRowCellCollection(fGrid, fData); } }
		public iGCell RowTextCell { get { return new iGCell(fGrid, fData, fGrid.fColDatas[0]); } }
		public iGCellStyle CellStyle { get { return fData.CellStyle ?? (fData.CellStyle = new iGCellStyle()); } set { fData.CellStyle = value; fGrid.InvalidateAsync(); } }
		public int Height { get { return fData.Height; } set { fGrid.SetRowHeight(fData.Index, value, false); } }
		public bool Visible { get { return fData.Visible; } set { fData.Visible = value; fGrid.OnLayoutChanged(); } }
		public bool Selected { get { return fData.Selected; } set { fGrid.SelectRowInternal(fData, value); } }
	}

	public class iGRowCollection : IEnumerable
	{
		private readonly iGrid fGrid;
		internal iGRowCollection(iGrid grid) { fGrid = grid; }
		public int Count { get { return fGrid.fRowCount; } }
		public iGRow this[int index] { get { return new iGRow(fGrid, index); } }
		public iGRow this[string key]
		{
			get { var d = fGrid.fRowKeys.Find(key) as iGRowData; if (d == null) throw new ArgumentException("No row with key " + key); return new iGRow(fGrid, d); }
		}
		public bool KeyExists(string key) { return fGrid.fRowKeys.Find(key) != null; }
		public iGRow Add() { lock (fGrid) { fGrid.InsertRowsInternal(fGrid.fRowCount, 1); return this[fGrid.fRowCount - 1]; } }
		public iGRow[] AddRange(int count)
		{
			lock (fGrid)
			{
				int first = fGrid.fRowCount;
				fGrid.InsertRowsInternal(first, count);
				var res = new iGRow[count];
				for (int i = 0; i < count; i++) res[i] = this[first + i];
				return res;
			}
		}
		public iGRow Insert(int index) { lock (fGrid) { fGrid.InsertRowsInternal(index, 1); return this[index]; } }
		public void RemoveAt(int index) { RemoveRange(index, 1); }
		public void RemoveRange(int index, int count) { lock (fGrid) fGrid.RemoveRowsInternal(index, count); }
		public void Clear() { lock (fGrid) fGrid.RemoveRowsInternal(0, fGrid.fRowCount); }
		public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
	}

	/// <summary>The cells of one row by public column index or column key.</summary>
	public class iGRowCellCollection : IEnumerable
	{
		private readonly iGrid fGrid; private readonly iGRowData fRow;
		internal iGRowCellCollection(iGrid grid, iGRowData row) { fGrid = grid; fRow = row; }
		public int Count { get { return fGrid.fColCount - 1; } }
		public iGCell this[int colIndex]
		{
			get { if (colIndex < 0 || colIndex >= Count) throw new ArgumentOutOfRangeException(); return new iGCell(fGrid, fRow, fGrid.fColDatas[colIndex + 1]); }
		}
		public iGCell this[string colKey]
		{
			get { var d = fGrid.fColKeys.Find(colKey) as iGColData; if (d == null) throw new ArgumentException("No column with key " + colKey); return new iGCell(fGrid, fRow, d); }
		}
		public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
	}

	public class iGCellCollection
	{
		private readonly iGrid fGrid;
		internal iGCellCollection(iGrid grid) { fGrid = grid; }
		public iGCell this[int rowIndex, int colIndex] { get { return new iGCell(fGrid, rowIndex, colIndex + 1); } }
		public iGCell this[int rowIndex, string colKey] { get { return fGrid.Rows[rowIndex].Cells[colKey]; } }
	}

	/// <summary>A cell tied to its row and column objects, so it stays on its row as rows move.</summary>
	public class iGCell
	{
		internal readonly iGrid fGrid; internal readonly iGRowData fRow; internal readonly iGColData fCol;
		internal iGCell(iGrid grid, int rowIndex, int colIndex) : this(grid, grid.GetRowDataInternal(rowIndex), grid.fColDatas[colIndex]) { }
		internal iGCell(iGrid grid, iGRowData row, iGColData col) { fGrid = grid; fRow = row; fCol = col; }
		private iGCellData Data { get { return fGrid.GetCellData(fRow, fCol.Index, true); } }
		private iGCellData Peek { get { return fGrid.GetCellData(fRow, fCol.Index, false); } }
		public int RowIndex { get { return fRow.Index; } }
		public int ColIndex { get { return fCol.Index - 1; } }
		public iGCol Col { get { return new iGCol(fGrid, fCol); } }
		public iGRow Row { get { return new iGRow(fGrid, fRow); } }
		public object Value { get { return Peek?.Value; } set { Data.Value = value; fGrid.OnCellChanged(fRow, fCol); } }
		public object AuxValue { get { return Peek?.AuxValue; } set { Data.AuxValue = value; } }
		public Type ValueType { get { return Peek?.ValueType; } set { Data.ValueType = value; } }
		public Color BackColor { get { return Peek?.BackColor ?? Color.Empty; } set { Data.BackColor = value; fGrid.InvalidateAsync(); } }
		public Color ForeColor { get { return Peek?.ForeColor ?? Color.Empty; } set { Data.ForeColor = value; fGrid.InvalidateAsync(); } }
		public iGCellStyle Style { get { return Peek?.Style; } set { Data.Style = value; fGrid.InvalidateAsync(); } }
		public string Text { get { return fGrid.GetCellText(fRow, fCol); } }
		public Rectangle Bounds { get { lock (fGrid) return fGrid.GetCellBounds(fRow.Index, fCol.Order, false); } }
		public bool Selected { get { return fGrid.fRowMode ? fRow.Selected : Peek?.Selected == true; } }
	}

	public class iGSelectedRowsCollection : IEnumerable
	{
		private readonly iGrid fGrid; private readonly List<iGRowData> fList;
		internal iGSelectedRowsCollection(iGrid grid, List<iGRowData> list) { fGrid = grid; fList = list; }
		public int Count { get { fGrid.AdjustSelectedRowsCollection(); return fList.Count; } }
		public iGRow this[int index] { get { fGrid.AdjustSelectedRowsCollection(); return new iGRow(fGrid, fList[index]); } }
		public IEnumerator GetEnumerator() { fGrid.AdjustSelectedRowsCollection(); foreach (var r in fList.ToArray()) yield return new iGRow(fGrid, r); }
	}
	public class iGSelectedCellsCollection : IEnumerable
	{
		private readonly iGrid fGrid; private readonly List<iGCell> fList;
		internal iGSelectedCellsCollection(iGrid grid, List<iGCell> list) { fGrid = grid; fList = list; }
		public int Count { get { fGrid.AdjustSelectedCellsCollection(); return fList.Count; } }
		public iGCell this[int index] { get { fGrid.AdjustSelectedCellsCollection(); return fList[index]; } }
		public IEnumerator GetEnumerator() { fGrid.AdjustSelectedCellsCollection(); return fList.ToArray().GetEnumerator(); }
	}

	/// <summary>The columns to sort by, in priority order.</summary>
	public class iGSortObject
	{
		private readonly iGrid fGrid;
		internal readonly List<KeyValuePair<int, iGSortOrder>> fItems = new List<KeyValuePair<int, iGSortOrder>>();
		internal iGSortObject(int colCount, iGrid grid, bool isGroupObject) { fGrid = grid; }
		public int Count { get { return fItems.Count; } }
		/// <summary>Adds a sort column by public column index.</summary>
		public void Add(int colIndex, iGSortOrder order) { fItems.Add(new KeyValuePair<int, iGSortOrder>(colIndex + 1, order)); }
		public void Clear() { fItems.Clear(); }
		public int ColIndex(int i) { return fItems[i].Key - 1; }
		public iGSortOrder SortOrder(int i) { return fItems[i].Value; }
	}
}
