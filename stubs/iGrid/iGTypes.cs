// Stands in for the missing rest of the iGrid control: enums, delegates, event args and small value types.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
	public enum iGActions { GoNextRow, GoNextCol, GoNextPage, GoPrevRow, GoPrevCol, GoPrevPage, GoFirstRow, GoFirstCol, GoLastRow, GoLastCol, GoFirstCell, GoLastCell, SelectAllCells, DeselectAllCells, SelectAllRows, DeselectAllRows, ExpandAll, CollapseAll }
	public enum iGAutoHeightRowMode { RowHdr, Cells, RowHdrAndCells }
	[Flags] public enum iGAutoScrollDirections { Horizontal = 1, Vertical = 2 }
	[Flags] public enum iGAutoScrollMoveDirection { None = 0, Left = 1, Right = 2, Up = 4, Down = 8 }
	public enum iGAutoWidthColMode { Header, Cells, HeaderAndCells }
	public enum iGBorderStyle { None, System, Flat }
	[Flags] public enum iGClippedCellParts { Text = 1, CheckBox = 2 }
	public enum iGColHdrKind { Normal, RowHdrHdr, ExtraCell }
	public enum iGControlState { Normal, Hot, Pressed, Disabled }
	/// <summary>
	/// This stub defines only None for these three enums, while the library's enums have further
	/// members.
	/// </summary>
	public enum iGElemControl { None }
	public enum iGGridLinesMode { None, Horizontal, Vertical, Both }
	[Flags] public enum iGHdrAutoHeightFlags { OnAddCol = 1, OnContentsChange = 2, OnThemeChange = 4 }
	[Flags] public enum iGHdrHotTrackFlags { Text = 1, Background = 2 }
	public enum iGHighlightSelCellItems { None }
	public enum iGMouseArea { None, Cells, Header, RowHdr, ResizeRow, Other }
	public enum iGPressedMouseMoveMode { Selection, None }
	public enum iGRowResizeMode { None, RowHdr, RowHdrAndFrozenCols, RowHdrAndAllCols }
	public enum iGRowSelectionInCellModeTypes { None }
	public enum iGSelectionMode { One, MultiSimple, MultiExtended }
	[Flags] public enum iGSpecifiedColors { ScrollBackColor = 1, ScrollForeColor = 2, CellsBackColor = 4, CellsForeColor = 8, HeaderBackColor = 16, HeaderSolidSortIconColor = 32, HeaderForeColor = 64 }
	public enum iGTreeButtonState { Hidden, Visible }
	public enum iGSortOrder { None, Ascending, Descending }
	public enum iGRowType { Normal, ManualGroupRow, AutoGroupRow }

	/// <summary>
	/// These handlers take plain EventArgs in this stub. The library passes its own event-argument
	/// types to them.
	/// </summary>
	public delegate void iGSelectionStartEndChangeEventHandler(object sender, EventArgs e);
	public delegate void iGSelectionChangingEventHandler(object sender, EventArgs e);
	public delegate void iGCurCellChangeRequestEventHandler(object sender, EventArgs e);
	public delegate void iGCurRowChangeRequestEventHandler(object sender, EventArgs e);
	public delegate void iGColOrderChangedEventHandler(object sender, EventArgs e);
	public delegate void iGAdjustTreeButtonLocationEventHandler(object sender, EventArgs e);
	public delegate void iGScrollEventHandler(object sender, EventArgs e);
	public delegate void iGScrollBarCustomButtonDrawEventHandler(object sender, EventArgs e);
	public delegate void iGScrollBarCustomButtonMouseDownUpEventHandler(object sender, EventArgs e);
	public delegate void iGScrollBarCustomButtonMouseEnterLeaveEventHandler(object sender, EventArgs e);
	public delegate void iGColHdrMouseDownEventHandler(object sender, iGColHdrMouseDownEventArgs e);
	public delegate void iGColHdrMouseUpEventHandler(object sender, iGColHdrMouseDownEventArgs e);
	public delegate void iGColHdrMouseEnterLeaveEventHandler(object sender, iGColHdrEventArgs e);
	public delegate void iGColHdrMouseMoveEventHandler(object sender, iGColHdrEventArgs e);
	public delegate void iGColHdrClickEventHandler(object sender, iGColHdrClickEventArgs e);
	public delegate void iGColHdrDoubleClickEventHandler(object sender, iGColHdrEventArgs e);
	public delegate void iGColDividerDoubleClickEventHandler(object sender, EventArgs e);
	public delegate void iGColWidthEventHandler(object sender, EventArgs e);
	public delegate void iGColHdrStartDragEventHandler(object sender, EventArgs e);
	public delegate void iGColHdrEndDragEventHandler(object sender, EventArgs e);
	public delegate void iGCellMouseDownEventHandler(object sender, iGCellMouseDownEventArgs e);
	public delegate void iGCellMouseUpEventHandler(object sender, iGCellMouseDownEventArgs e);
	public delegate void iGCellMouseEnterLeaveEventHandler(object sender, iGCellEventArgs e);
	public delegate void iGCellMouseMoveEventHandler(object sender, iGCellEventArgs e);
	public delegate void iGCellClickEventHandler(object sender, iGCellClickEventArgs e);
	public delegate void iGCellDoubleClickEventHandler(object sender, iGCellEventArgs e);
	public delegate void iGEllipsisButtonClickEventHandler(object sender, iGCellEventArgs e);
	public delegate void iGCellDynamicContentsEventHandler(object sender, iGCellDynamicContentsEventArgs e);
	public delegate void iGRequestColHdrToolTipTextEventHandler(object sender, iGRequestColHdrToolTipTextEventArgs e);
	public delegate void iGRowHdrMouseDownEventHandler(object sender, iGRowHdrMouseDownEventArgs e);
	public delegate void iGRowHdrMouseUpEventHandler(object sender, iGRowHdrMouseUpEventArgs e);
	public delegate void iGRowHdrMouseEnterLeaveEventHandler(object sender, iGRowHdrMouseEnterLeaveEventArgs e);
	public delegate void iGRowHdrMouseMoveEventHandler(object sender, iGRowHdrMouseMoveEventArgs e);
	public delegate void iGRowHdrClickEventHandler(object sender, iGRowHdrClickEventArgs e);
	public delegate void iGRowHdrDoubleClickEventHandler(object sender, iGRowHdrDoubleClickEventArgs e);
	public delegate void iGRequestRowResizeEventHandler(object sender, iGRequestRowResizeEventArgs e);
	public delegate void iGRowHeightEventHandler(object sender, iGRowHeightEventArgs e);
	public delegate void iGRowDividerDoubleClickEventHandler(object sender, iGRowDividerDoubleClickEventArgs e);

	/// <summary>Cell events: the row and (public) column index of the cell.</summary>
	public class iGCellEventArgs : EventArgs
	{
		public iGCellEventArgs(int rowIndex, int colIndex) { RowIndex = rowIndex; ColIndex = colIndex; }
		public int RowIndex { get; }
		public int ColIndex { get; }
	}
	public class iGCellClickEventArgs : iGCellEventArgs
	{
		public iGCellClickEventArgs(int rowIndex, int colIndex, MouseButtons button, Keys modifierKeys) : base(rowIndex, colIndex) { Button = button; ModifierKeys = modifierKeys; }
		public MouseButtons Button { get; }
		public Keys ModifierKeys { get; }
	}
	public class iGCellMouseDownEventArgs : iGCellClickEventArgs
	{
		public iGCellMouseDownEventArgs(int rowIndex, int colIndex, MouseButtons button, Rectangle bounds, Point mousePos, Keys modifierKeys) : base(rowIndex, colIndex, button, modifierKeys) { Bounds = bounds; MousePos = mousePos; }
		public Rectangle Bounds { get; }
		public Point MousePos { get; }
		public bool DoDefault { get; set; } = true;
	}
	public class iGCellDynamicContentsEventArgs : iGCellEventArgs
	{
		public iGCellDynamicContentsEventArgs(int rowIndex, int colIndex, string text) : base(rowIndex, colIndex) { Text = text; }
		public string Text { get; set; }
	}
	public class iGColHdrEventArgs : EventArgs
	{
		public iGColHdrEventArgs(int rowIndex, int colIndex) { RowIndex = rowIndex; ColIndex = colIndex; }
		public int RowIndex { get; }
		public int ColIndex { get; }
	}
	public class iGColHdrClickEventArgs : iGColHdrEventArgs
	{
		public iGColHdrClickEventArgs(int rowIndex, int colIndex, Keys modifierKeys) : base(rowIndex, colIndex) { ModifierKeys = modifierKeys; }
		public Keys ModifierKeys { get; }
		public bool DoDefault { get; set; } = true;
	}
	public class iGColHdrMouseDownEventArgs : iGColHdrClickEventArgs
	{
		public iGColHdrMouseDownEventArgs(int rowIndex, int colIndex, MouseButtons button, Keys modifierKeys) : base(rowIndex, colIndex, modifierKeys) { Button = button; }
		public MouseButtons Button { get; }
	}
	public class iGRequestColHdrToolTipTextEventArgs : iGColHdrEventArgs
	{
		public iGRequestColHdrToolTipTextEventArgs(int rowIndex, int colIndex, iGColHdrKind kind, string text) : base(rowIndex, colIndex) { ColHdrKind = kind; Text = text; }
		public iGColHdrKind ColHdrKind { get; }
		public string Text { get; set; }
	}
	public class iGRowHdrMouseEnterLeaveEventArgs : EventArgs
	{
		public iGRowHdrMouseEnterLeaveEventArgs(int rowIndex, Rectangle bounds) { RowIndex = rowIndex; Bounds = bounds; }
		public int RowIndex { get; }
		public Rectangle Bounds { get; }
	}
	public class iGRowHdrDoubleClickEventArgs : iGRowHdrMouseEnterLeaveEventArgs
	{
		public iGRowHdrDoubleClickEventArgs(int rowIndex, Rectangle bounds) : base(rowIndex, bounds) { }
	}
	public class iGRowHdrClickEventArgs : iGRowHdrMouseEnterLeaveEventArgs
	{
		public iGRowHdrClickEventArgs(int rowIndex, Rectangle bounds, Keys modifierKeys) : base(rowIndex, bounds) { ModifierKeys = modifierKeys; }
		public Keys ModifierKeys { get; }
	}
	public class iGRowHdrMouseMoveEventArgs : iGRowHdrMouseEnterLeaveEventArgs
	{
		public iGRowHdrMouseMoveEventArgs(int rowIndex, MouseButtons button, Rectangle bounds, Point mousePos) : base(rowIndex, bounds) { Button = button; MousePos = mousePos; }
		public MouseButtons Button { get; }
		public Point MousePos { get; }
	}
	public class iGRowHdrMouseDownEventArgs : iGRowHdrMouseMoveEventArgs
	{
		public iGRowHdrMouseDownEventArgs(int rowIndex, MouseButtons button, Rectangle bounds, Point mousePos, Keys modifierKeys) : base(rowIndex, button, bounds, mousePos) { ModifierKeys = modifierKeys; }
		public Keys ModifierKeys { get; }
		public bool DoDefault { get; set; } = true;
	}
	public class iGRowHdrMouseUpEventArgs : iGRowHdrMouseDownEventArgs
	{
		public iGRowHdrMouseUpEventArgs(int rowIndex, MouseButtons button, Rectangle bounds, Point mousePos, Keys modifierKeys) : base(rowIndex, button, bounds, mousePos, modifierKeys) { }
	}
	/// <summary>Asks whether a row may be resized; a limit below 0 means none.</summary>
	public class iGRequestRowResizeEventArgs : EventArgs
	{
		public iGRequestRowResizeEventArgs(int rowIndex) { RowIndex = rowIndex; }
		public int RowIndex { get; }
		public bool AllowResizing { get; set; } = true;
		public int MinHeight { get; set; } = -1;
		public int MaxHeight { get; set; } = -1;
	}
	public class iGRowHeightEventArgs : EventArgs
	{
		public iGRowHeightEventArgs(int rowIndex, int height) { RowIndex = rowIndex; Height = height; }
		public int RowIndex { get; }
		public int Height { get; }
	}
	public class iGRowDividerDoubleClickEventArgs : EventArgs
	{
		public iGRowDividerDoubleClickEventArgs(int rowIndex) { RowIndex = rowIndex; }
		public int RowIndex { get; }
		public bool DoDefault { get; set; } = true;
	}

	/// <summary>What the mouse is over or holds: the area, the cell or header, and the press state.</summary>
	public struct iGMouseEventsData
	{
		public static readonly iGMouseEventsData Empty = new iGMouseEventsData();
		public int RowIndex, ColOrder, ColIndex, SubRow;
		public iGMouseArea Area;
		public iGControlState State;
		public Rectangle Bounds;
		public Point MousePos, MousePosWhenPressed;
		public object Tag;
		public bool IsHeaderExtraCell, IsRowHdrHdr;
		public iGElemControl ElemControl;
		public MouseButtons Button;
		public iGMouseEventsData(int rowIndex, int colOrder, int colIndex, int subRow, iGMouseArea area, iGControlState state, Rectangle bounds, Point mousePos, object tag, bool isHeaderExtraCell, iGElemControl elemControl, MouseButtons button)
		{
			RowIndex = rowIndex; ColOrder = colOrder; ColIndex = colIndex; SubRow = subRow; Area = area; State = state;
			Bounds = bounds; MousePos = MousePosWhenPressed = mousePos; Tag = tag; IsHeaderExtraCell = isHeaderExtraCell;
			IsRowHdrHdr = false; ElemControl = elemControl; Button = button;
		}
		public bool IsEmpty { get { return Area == iGMouseArea.None; } }
	}
	public struct iGResizeRowData
	{
		public int BaseRowHeight, NewRowHeight, BaseVScrollBarValue, MinHeight, MaxHeight;
		public bool IsOverRowHdr;
		public iGResizeRowData(int baseRowHeight, int newRowHeight, int baseVScrollBarValue, int minHeight, int maxHeight, bool isOverRowHdr)
		{
			BaseRowHeight = baseRowHeight; NewRowHeight = newRowHeight; BaseVScrollBarValue = baseVScrollBarValue;
			MinHeight = minHeight; MaxHeight = maxHeight; IsOverRowHdr = isOverRowHdr;
		}
	}
	public struct iGAutoScrollData
	{
		public iGAutoScrollDirections Direction;
		public int DX, DY;
	}
	public struct iGCellNavigator
	{
		public static readonly iGCellNavigator Empty = new iGCellNavigator(-1, -1);
		public int RowIndex, ColIndex;
		public iGCellNavigator(int rowIndex, int colIndex) { RowIndex = rowIndex; ColIndex = colIndex; }
		public bool IsEmpty { get { return RowIndex < 0; } }
	}
	public struct iGColHdrNavigator
	{
		public static readonly iGColHdrNavigator Empty = new iGColHdrNavigator(-1, -1);
		public int RowIndex, ColIndex;
		public iGColHdrNavigator(int rowIndex, int colIndex) { RowIndex = rowIndex; ColIndex = colIndex; }
		public bool IsEmpty { get { return ColIndex < 0; } }
	}
}
