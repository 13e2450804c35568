using System;
using System.ComponentModel;
using System.Windows.Forms;

#region Namespace EvteRio.Windows.iGridLib
namespace EvteRio.Windows.iGridLib
{
	public partial class iGrid : Control, ISupportInitialize
	{
#region Events

		// Column Header

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer is over a column header and a mouse button is pressed. Using this event you can prohibit sorting of a column and indication of the pressed state of the column's header.")]
		public event iGColHdrMouseDownEventHandler ColHdrMouseDown
		{
			// Subscribing the same handler twice makes it run twice per press, and removing it
			// once leaves one copy still attached.
			add { ee += value; }
			// Removing a handler that was never added, or passing null, leaves the existing
			// subscriptions unchanged.
			remove { ee -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer is over a column header and a mouse button is released.")]
		public event iGColHdrMouseUpEventHandler ColHdrMouseUp
		{
			add { ef += value; }
			remove { ef -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer enters a column header.")]
		public event iGColHdrMouseEnterLeaveEventHandler ColHdrMouseEnter
		{
			// Enter and Leave share one handler type but store their subscribers separately, so a
			// handler added here is not called on leave.
			add { eg += value; }
			remove { eg -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer leaves a column header.")]
		public event iGColHdrMouseEnterLeaveEventHandler ColHdrMouseLeave
		{
			// A handler added only here is not called on enter; subscribe to both events to track
			// the whole hover.
			add { eh += value; }
			remove { eh -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer passes over a column header.")]
		public event iGColHdrMouseMoveEventHandler ColHdrMouseMove
		{
			add { ei += value; }
			remove { ei -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs when the divider of a column header is double-clicked. The default action is adjusting of the column's width.")]
		public event iGColDividerDoubleClickEventHandler ColDividerDoubleClick
		{
			// The description says the default action adjusts the column's width, so a handler
			// here runs alongside or ahead of that.
			add { ej += value; }
			remove { ej -= value; }
		}

		[Category("Columns")]
		[Description("Occurs when the user starts column resizing.")]
		public event iGColWidthEventHandler ColWidthStartChange
		{
			// Start, changing and end of a resize are three separate subscriptions; a handler on
			// one is not called for the others.
			add { ek += value; }
			remove { ek -= value; }
		}

		[Category("Columns")]
		[Description("Occurs when the user has finished column resizing.")]
		public event iGColWidthEventHandler ColWidthEndChange
		{
			add { el += value; }
			remove { el -= value; }
		}

		[Category("Columns")]
		[Description("Occurs while the user resizes a column.")]
		public event iGColWidthEventHandler ColWidthChanging
		{
			// This is raised repeatedly during one resize, between the start and end events, so
			// handlers here should stay light.
			add { em += value; }
			remove { em -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs when the user starts to drag a column header.")]
		public event iGColHdrStartDragEventHandler ColHdrStartDrag
		{
			add { en += value; }
			remove { en -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs when column header dragging has been finished. The default action is column grouping or moving.")]
		public event iGColHdrEndDragEventHandler ColHdrEndDrag
		{
			// The description says column grouping or moving is the default action once dragging
			// ends.
			add { eo += value; }
			remove { eo -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs while dragging a column header. Use this event to limit legal positions of the column.")]
		public event iGColHdrEndDragEventHandler ColHdrDragging
		{
			// This uses the same handler type as ColHdrEndDrag but keeps its own subscribers, so
			// the same method can be attached to both without being called twice for one event.
			add { ep += value; }
			remove { ep -= value; }
		}




		// Cells

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer is over a cell and a mouse button is pressed.")]
		public event iGCellMouseDownEventHandler CellMouseDown
		{
			add { eq += value; }
			remove { eq -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer is over a cell and a mouse button is released.")]
		public event iGCellMouseUpEventHandler CellMouseUp
		{
			add { er += value; }
			remove { er -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer enters a cell.")]
		public event iGCellMouseEnterLeaveEventHandler CellMouseEnter
		{
			// Enter and Leave share one handler type but keep separate subscribers.
			add { es += value; }
			remove { es -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer leaves a cell.")]
		public event iGCellMouseEnterLeaveEventHandler CellMouseLeave
		{
			add { et += value; }
			remove { et -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when a cell is double-clicked.")]
		public event iGCellDoubleClickEventHandler CellDoubleClick
		{
			// Click and double-click are separate events, each with its own handler type.
			add { eu += value; }
			remove { eu -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when a cell is clicked.")]
		public event iGCellClickEventHandler CellClick
		{
			add { ev += value; }
			remove { ev -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer passes over a cell.")]
		public event iGCellMouseMoveEventHandler CellMouseMove
		{
			add { ew += value; }
			remove { ew -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when the ellipsis button in a cell is clicked.")]
		public event iGEllipsisButtonClickEventHandler CellEllipsisButtonClick
		{
			// This is apart from CellClick, so a handler on CellClick alone is not subscribed
			// here.
			add { ex += value; }
			remove { ex -= value; }
		}



		// Row Header


		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer is over a row header and a mouse button is pressed.")]
		public event iGRowHdrMouseDownEventHandler RowHdrMouseDown
		{
			add { ey += value; }
			remove { ey -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer is over a row header and a mouse button is released.")]
		public event iGRowHdrMouseUpEventHandler RowHdrMouseUp
		{
			add { ez += value; }
			remove { ez -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer enters a row header.")]
		public event iGRowHdrMouseEnterLeaveEventHandler RowHdrMouseEnter
		{
			// As with cells and column headers, row-header enter and leave keep separate
			// subscribers.
			add { fa += value; }
			remove { fa -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer leaves a row header.")]
		public event iGRowHdrMouseEnterLeaveEventHandler RowHdrMouseLeave
		{
			add { fb += value; }
			remove { fb -= value; }
		}

		[Category("Row Header Action")]
		[Description("Occurs when a row header is double-clicked.")]
		public event iGRowHdrDoubleClickEventHandler RowHdrDoubleClick
		{
			// Row-header click and double-click have separate handler types and separate
			// subscribers.
			add { fc += value; }
			remove { fc -= value; }
		}

		[Category("Row Header Action")]
		[Description("Occurs when a row header is clicked.")]
		public event iGRowHdrClickEventHandler RowHdrClick
		{
			add { fd += value; }
			remove { fd -= value; }
		}
		#endregion
	}
}
#endregion Namespace EvteRio.Windows.iGridLib
