/*
 * Exposes the grid's mouse and action events for column headers, cells and row headers as public
 * events. Each event's add and remove accessors combine or remove subscriber delegates on its own
 * delegate field of the partial class. The Category and Description attributes group and describe
 * each event in the Windows Forms designer's event list. Subscribing only stores the delegate;
 * nothing here raises an event, so the code that invokes a field decides when and in what order
 * its handlers run.
 */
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
			// Using += on a delegate field combines the new handler onto the end of the invocation
			// list. Adding null leaves the list unchanged. Adding the same handler twice makes it
			// run twice per raise.
			add { fColHdrMouseDown += value; }
			// Using -= removes the last matching occurrence of the handler and does nothing if it
			// was never added. Once the last handler is gone, the field becomes null, so code
			// raising the event has to check for null first.
			remove { fColHdrMouseDown -= value; }
		}

		/// <summary>
		/// The Category strings separate "Mouse" events from "Action" events, so in the designer
		/// the raw pointer events and the higher-level header actions appear under different
		/// headings.
		/// </summary>
		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer is over a column header and a mouse button is released.")]
		public event iGColHdrMouseUpEventHandler ColHdrMouseUp
		{
			add { fColHdrMouseUp += value; }
			remove { fColHdrMouseUp -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer enters a column header.")]
		public event iGColHdrMouseEnterLeaveEventHandler ColHdrMouseEnter
		{
			add { fColHdrMouseEnter += value; }
			remove { fColHdrMouseEnter -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer leaves a column header.")]
		public event iGColHdrMouseEnterLeaveEventHandler ColHdrMouseLeave
		{
			add { fColHdrMouseLeave += value; }
			remove { fColHdrMouseLeave -= value; }
		}

		[Category("Column Header Mouse")]
		[Description("Occurs when the mouse pointer passes over a column header.")]
		public event iGColHdrMouseMoveEventHandler ColHdrMouseMove
		{
			add { fColHdrMouseMove += value; }
			remove { fColHdrMouseMove -= value; }
		}

		/// <summary>
		/// The description names column width adjustment as the default action. The accessors here
		/// only record handlers, though, and do not perform or suppress that action.
		/// </summary>
		[Category("Column Header Action")]
		[Description("Occurs when the divider of a column header is double-clicked. The default action is adjusting of the column's width.")]
		public event iGColDividerDoubleClickEventHandler ColDividerDoubleClick
		{
			add { fColDividerDoubleClick += value; }
			remove { fColDividerDoubleClick -= value; }
		}

		[Category("Columns")]
		[Description("Occurs when the user starts column resizing.")]
		public event iGColWidthEventHandler ColWidthStartChange
		{
			// ColWidthStartChange, ColWidthEndChange and ColWidthChanging share one handler type.
			// A single method with that signature can therefore subscribe to the start, progress
			// and end of a resize.
			add { fColWidthStartChange += value; }
			remove { fColWidthStartChange -= value; }
		}

		[Category("Columns")]
		[Description("Occurs when the user has finished column resizing.")]
		public event iGColWidthEventHandler ColWidthEndChange
		{
			add { fColWidthEndChange += value; }
			remove { fColWidthEndChange -= value; }
		}

		[Category("Columns")]
		[Description("Occurs while the user resizes a column.")]
		public event iGColWidthEventHandler ColWidthChanging
		{
			add { fColWidthChanging += value; }
			remove { fColWidthChanging -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs when the user starts to drag a column header.")]
		public event iGColHdrStartDragEventHandler ColHdrStartDrag
		{
			// The start, end and dragging events cover one header drag, but each keeps its own
			// field. Subscribing to one does not subscribe to the others.
			add { fColHdrStartDrag += value; }
			remove { fColHdrStartDrag -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs when column header dragging has been finished. The default action is column grouping or moving.")]
		public event iGColHdrEndDragEventHandler ColHdrEndDrag
		{
			add { fColHdrEndDrag += value; }
			remove { fColHdrEndDrag -= value; }
		}

		[Category("Column Header Action")]
		[Description("Occurs while dragging a column header. Use this event to limit legal positions of the column.")]
		public event iGColHdrEndDragEventHandler ColHdrDragging
		{
			// ColHdrDragging is declared with the same handler type as ColHdrEndDrag. One method
			// can serve both the in-progress and the finished drag.
			add { fColHdrDragging += value; }
			remove { fColHdrDragging -= value; }
		}




		// Cells

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer is over a cell and a mouse button is pressed.")]
		public event iGCellMouseDownEventHandler CellMouseDown
		{
			// The cell events follow the same pattern as the header events: each has its own
			// field, and the accessors do nothing beyond combining and removing delegates.
			add { fCellMouseDown += value; }
			remove { fCellMouseDown -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer is over a cell and a mouse button is released.")]
		public event iGCellMouseUpEventHandler CellMouseUp
		{
			add { fCellMouseUp += value; }
			remove { fCellMouseUp -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer enters a cell.")]
		public event iGCellMouseEnterLeaveEventHandler CellMouseEnter
		{
			// CellMouseEnter and CellMouseLeave share one delegate type, so one method can track
			// both directions of pointer movement across cells.
			add { fCellMouseEnter += value; }
			remove { fCellMouseEnter -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer leaves a cell.")]
		public event iGCellMouseEnterLeaveEventHandler CellMouseLeave
		{
			add { fCellMouseLeave += value; }
			remove { fCellMouseLeave -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when a cell is double-clicked.")]
		public event iGCellDoubleClickEventHandler CellDoubleClick
		{
			add { fCellDoubleClick += value; }
			remove { fCellDoubleClick -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when a cell is clicked.")]
		public event iGCellClickEventHandler CellClick
		{
			// CellClick and CellDoubleClick are separate events with separate fields. A handler
			// that needs both must be added to each one.
			add { fCellClick += value; }
			remove { fCellClick -= value; }
		}

		[Category("Cell Mouse")]
		[Description("Occurs when the mouse pointer passes over a cell.")]
		public event iGCellMouseMoveEventHandler CellMouseMove
		{
			add { fCellMouseMove += value; }
			remove { fCellMouseMove -= value; }
		}

		[Category("Cell Action")]
		[Description("Occurs when the ellipsis button in a cell is clicked.")]
		public event iGEllipsisButtonClickEventHandler CellEllipsisButtonClick
		{
			// Only handlers on this field are registered for ellipsis-button clicks. Other cell
			// click events keep their own fields.
			add { fCellEllipsisButtonClick += value; }
			remove { fCellEllipsisButtonClick -= value; }
		}



		// Row Header


		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer is over a row header and a mouse button is pressed.")]
		public event iGRowHdrMouseDownEventHandler RowHdrMouseDown
		{
			// The row header events mirror the column header and cell groups, with distinct
			// handler types for down, up, enter/leave, click and double-click.
			add { fRowHdrMouseDown += value; }
			remove { fRowHdrMouseDown -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer is over a row header and a mouse button is released.")]
		public event iGRowHdrMouseUpEventHandler RowHdrMouseUp
		{
			add { fRowHdrMouseUp += value; }
			remove { fRowHdrMouseUp -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer enters a row header.")]
		public event iGRowHdrMouseEnterLeaveEventHandler RowHdrMouseEnter
		{
			add { fRowHdrMouseEnter += value; }
			remove { fRowHdrMouseEnter -= value; }
		}

		[Category("Row Header Mouse")]
		[Description("Occurs when the mouse pointer leaves a row header.")]
		public event iGRowHdrMouseEnterLeaveEventHandler RowHdrMouseLeave
		{
			add { fRowHdrMouseLeave += value; }
			remove { fRowHdrMouseLeave -= value; }
		}

		[Category("Row Header Action")]
		[Description("Occurs when a row header is double-clicked.")]
		public event iGRowHdrDoubleClickEventHandler RowHdrDoubleClick
		{
			add { fRowHdrDoubleClick += value; }
			remove { fRowHdrDoubleClick -= value; }
		}

		[Category("Row Header Action")]
		[Description("Occurs when a row header is clicked.")]
		public event iGRowHdrClickEventHandler RowHdrClick
		{
			// RowHdrClick is the last accessor pair. Like every pair above, its add and remove
			// touch only its own field and no other event's field.
			add { fRowHdrClick += value; }
			remove { fRowHdrClick -= value; }
		}
		#endregion
	}
}
#endregion Namespace EvteRio.Windows.iGridLib
