/*
 * Handles the grid's mouse work for three things: the auto-scroll mode, the row header, and
 * dragging a row divider to change a row's height. All of it shares the fMouseData struct, which
 * holds the current area, row index, bounds, pressed state, button and a Tag. The Tag's type marks
 * the action in progress: iGAutoScrollData for auto-scroll and iGResizeRowData for row resizing.
 * Row header input goes from the Process* methods to the Do* wrappers, and then to the On* event
 * raisers. After each raised event the code checks fMouseData.IsEmpty and returns, because a
 * handler may have reset the mouse state.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Data.OleDb;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
namespace EvteRio.Windows.iGridLib
{
	#region iGrid control

	public partial class iGrid

		#region design-time + action support

		: System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
		#endregion design-time + action support
		{
			#region mouse actions

			/// <summary>
			/// Ends auto-scroll by repainting the square where the center bitmap sits around the
			/// anchor point, then clearing the mouse data, cursor and capture flag. The bitmap size
			/// and anchor are read before fMouseData is reset to Empty, because afterwards they
			/// would be lost.
			/// </summary>
			private void StopAutoScroll()
			{
				System.Drawing.Size centerSize = GetAutoScrollCenterBitmap(((iGAutoScrollData) fMouseData.Tag).Direction).Size;
				Invalidate(new System.Drawing.Rectangle(fMouseData.MousePos.X - (centerSize.Width / 2), fMouseData.MousePos.Y - (centerSize.Height / 2), centerSize.Width, centerSize.Height));
				fMouseData = iGMouseEventsData.Empty;
				SetCursor(null);
				fIsAutoScrollCapture = false;
			}

			/// <summary>
			/// Builds the center-bitmap rectangle around the anchor point MousePos and classifies
			/// (x, y) against it. For example, a 32x32 bitmap anchored at (100, 100) gives the
			/// rectangle (84, 84, 32, 32).
			/// </summary>
			private iGAutoScrollMoveDirection AdjustAutoScrollData(int x, int y)
			{
				iGAutoScrollData data = (iGAutoScrollData) fMouseData.Tag;
				System.Drawing.Size centerSize = GetAutoScrollCenterBitmap(data.Direction).Size;
				System.Drawing.Point center = fMouseData.MousePos;
				center.Offset(- centerSize.Width / 2, - centerSize.Height / 2);

				iGAutoScrollMoveDirection res = GetAutoScrollMoveDirection(x, y, new System.Drawing.Rectangle(center, centerSize), data.Direction, out data.DX, out data.DY);

				// Assigning data back to Tag keeps the freshly computed DX and DY in the shared
				// mouse data.
				fMouseData.Tag = data;
				return res;
			}

			/// <summary>
			/// Inside the center rectangle, shows a "no move" cursor that matches the allowed axes.
			/// Outside it, shows the pan cursor for the compass direction of the pointer. If
			/// Direction has no Horizontal bit, the vertical no-move cursor is used.
			/// </summary>
			private void SetAutoScrollCursor(int x, int y)
			{
				iGAutoScrollMoveDirection direction = AdjustAutoScrollData(x, y);
				iGAutoScrollData data = (iGAutoScrollData) fMouseData.Tag;

				if (direction == iGAutoScrollMoveDirection.None)
				{
					if ((data.Direction & iGAutoScrollDirections.Horizontal) != 0)
					{
						if ((data.Direction & iGAutoScrollDirections.Vertical) != 0)
							SetCursor(System.Windows.Forms.Cursors.NoMove2D);
						else
							SetCursor(System.Windows.Forms.Cursors.NoMoveHoriz);
					}
					else
						SetCursor(System.Windows.Forms.Cursors.NoMoveVert);
				}
				else
				{
					// The horizontal flag selects the west or east family of cursors and the
					// vertical flag then selects the diagonal. For example, Left|Up gives PanNW,
					// and Up alone gives PanNorth.
					if ((direction & iGAutoScrollMoveDirection.Left) != 0)
					{
						if ((direction & iGAutoScrollMoveDirection.Up) != 0)
							SetCursor(System.Windows.Forms.Cursors.PanNW);
						else if ((direction & iGAutoScrollMoveDirection.Down) != 0)
							SetCursor(System.Windows.Forms.Cursors.PanSW);
						else
							SetCursor(System.Windows.Forms.Cursors.PanWest);
					}
					else if ((direction & iGAutoScrollMoveDirection.Right) != 0)
					{
						if ((direction & iGAutoScrollMoveDirection.Up) != 0)
							SetCursor(System.Windows.Forms.Cursors.PanNE);
						else if ((direction & iGAutoScrollMoveDirection.Down) != 0)
							SetCursor(System.Windows.Forms.Cursors.PanSE);
						else
							SetCursor(System.Windows.Forms.Cursors.PanEast);
					}
					else
					{
						if ((direction & iGAutoScrollMoveDirection.Up) != 0)
							SetCursor(System.Windows.Forms.Cursors.PanNorth);
						else
							SetCursor(System.Windows.Forms.Cursors.PanSouth);
					}
				}
			}

			/// <summary>
			/// Returns direction flags and dx/dy, which are the distances past the center
			/// rectangle's edges. Left and up give negative values, and an axis not allowed by
			/// directions stays 0. For example, with center (84, 84, 32, 32), Right is 116: x=130
			/// gives Right and dx=14, while x=116 counts as inside and gives dx=0. A value of y=50
			/// gives Up and dy=-34.
			/// </summary>
			private iGAutoScrollMoveDirection GetAutoScrollMoveDirection(int x, int y, System.Drawing.Rectangle center, iGAutoScrollDirections directions, out int dx, out int dy)
			{
				iGAutoScrollMoveDirection res = iGAutoScrollMoveDirection.None;
				dx = 0;
				dy = 0;

				if ((directions & iGAutoScrollDirections.Horizontal) != 0)
				{
					if (x < center.X)
					{
						res |= iGAutoScrollMoveDirection.Left;
						dx = x - center.X;
					}
					else if (x > center.Right)
					{
						res |= iGAutoScrollMoveDirection.Right;
						dx = x - center.Right;
					}
				}

				if ((directions & iGAutoScrollDirections.Vertical) != 0)
				{
					if (y < center.Y)
					{
						res |= iGAutoScrollMoveDirection.Up;
						dy = y - center.Y;
					}
					else if (y > center.Bottom)
					{
						res |= iGAutoScrollMoveDirection.Down;
						dy = y - center.Bottom;
					}
				}

				// In right-to-left layout only dx changes sign. The Left/Right flags keep their
				// screen meaning, so the cursor still points where the pointer is.
				if (RightToLeft == RightToLeft.Yes)
					dx = -dx;

				return res;
			}

			/// <summary>
			/// Loads the center bitmap on first use from embedded resources, one bitmap for both
			/// axes, one for horizontal and one for vertical, and makes white transparent. The
			/// bitmaps are cached in static fields, so every grid instance shares them. Any value
			/// without the Horizontal bit gets the vertical bitmap.
			/// </summary>
			private static System.Drawing.Bitmap GetAutoScrollCenterBitmap(iGAutoScrollDirections directions)
			{
				if ((directions & iGAutoScrollDirections.Horizontal) != 0)
				{
					if ((directions & iGAutoScrollDirections.Vertical) != 0)
					{
						if (fAutoScrollCenterBitmap == null)
						{
							fAutoScrollCenterBitmap = new System.Drawing.Bitmap(typeof(iGrid), "Resources.AutoScrollCenter.bmp");
							fAutoScrollCenterBitmap.MakeTransparent(System.Drawing.Color.White);
						}
						return fAutoScrollCenterBitmap;
					}

					if (fAutoScrollCenterBitmapHorz == null)
					{
						fAutoScrollCenterBitmapHorz = new System.Drawing.Bitmap(typeof(iGrid), "Resources.AutoScrollCenterHorz.bmp");
						fAutoScrollCenterBitmapHorz.MakeTransparent(System.Drawing.Color.White);
					}
					return fAutoScrollCenterBitmapHorz;
				}

				if (fAutoScrollCenterBitmapVert == null)
				{
					fAutoScrollCenterBitmapVert = new System.Drawing.Bitmap(typeof(iGrid), "Resources.AutoScrollCenterVert.bmp");
					fAutoScrollCenterBitmapVert.MakeTransparent(System.Drawing.Color.White);
				}
				return fAutoScrollCenterBitmapVert;
			}

			/// <summary>
			/// Auto-scroll mode is recognized only by the runtime type of Tag.
			/// </summary>
			private bool IsAutoScroll()
			{
				return (fMouseData.Tag is iGAutoScrollData);
			}
			#endregion mouse actions

			#region mouse events

			/// <summary>
			/// Takes mouse capture once when the timer fires. Stopping the timer makes it one-shot,
			/// and fIsAutoScrollCapture stores Capture as read back, so it is true only if capture
			/// took hold.
			/// </summary>
			private void fTimerAutoScrollSetCapture_Tick(object sender, System.EventArgs e)
			{
				if (fTimerAutoScrollSetCapture.Enabled)
				{
					fTimerAutoScrollSetCapture.Stop();
					Capture = true;
					fIsAutoScrollCapture = Capture;
				}
			}

			/// <summary>
			/// Reacts only when capture came from the auto-scroll timer. Losing that capture ends
			/// the running mouse action and refreshes the hover state through ProcessMouseMove.
			/// </summary>
			private void AutoScrollOnCaptureChanged(ref System.Windows.Forms.Message m)
			{
				if (fIsAutoScrollCapture)
				{
					if (StopAnyMouseAction(false))
					{
						ProcessMouseMove();
					}
				}
			}
			#endregion mouse events

			#region IsPointXXX methods

			// *********************************************************************************
			//
			// IsPointXXXX methods are public methods you can be used in your code
			// to determine what area of the control is coresponding to point x, y.
			//
			// internal Get/Is methods for specific areas are making work easier.
			//
			// *********************************************************************************
			// ================================================================== row header area

			/// <summary>
			/// Method that determines whether point with coordinates (x, y) is
			/// over the row header area.
			/// </summary>
			/// <param name="x">X-coordinate to test.</param>
			/// <param name="y">Y-coordinate to test.</param>
			/// <returns><b>True</b> if the point (x, y) is over the row header area;
			/// otherwise <b>false</b>.</returns>
			public bool IsPointOverRowHeader(int x, int y)
			{
				return GetRowHdrAreaBounds().Contains(x, y);
			}
			// ================================================================== row level

			/// <summary>
			/// Method that determines whether point with coordinates (x, y) is
			/// over the row level area. If so, it returns also the row index.
			/// </summary>
			/// <param name="x">X-coordinate to test.</param>
			/// <param name="y">Y-coordinate to test.</param>
			/// <param name="rowIndex">Out parameter, an index of row.</param>
			/// <returns><b>True</b> if the point (x, y) is over the row level area;
			/// otherwise <b>false</b>.</returns>
			public bool IsPointOverRowLevelArea(int x, int y, out int rowIndex)
			{
				// The level area is the indent strip right of the row header, Level * fLevelIndent
				// wide. For example, with border 2, header 20, indent 16 and level 2, x must lie
				// strictly between 22 and 54. A row at level 0 never matches. In right-to-left
				// layout x is first mirrored to Width - x - 1.
				rowIndex = -1;

				if (RightToLeft == RightToLeft.Yes)
					x = Width - x - 1;

				int borderSize = GetBorderSize();
				int rowHdrWidth = fRowHeader.GetWidth();
				// A point on or left of the row header's right edge can't be in the indent strip.
				if (x <= borderSize + rowHdrWidth)
					return false;

				int rowIdx, pY, rowH;
				if (!GetRowFromY(y, out rowIdx, out pY, out rowH))
					return false;

				iGRowData rowData = GetRowDataInternal(rowIdx);
				if ((x < rowData.Level * fLevelIndent + borderSize + rowHdrWidth))
				{
					rowIndex = rowIdx;
					return true;
				}

				return false;
			}
			#endregion IsPointXXX methods

			#region mouse actions

			#region RowHdr

			/// <summary>
			/// Handles hovering over the row header with no button pressed. It first sends a leave
			/// to any other area, then tracks which row is under the pointer.
			/// RowHdrMouseEnter/Leave fire only when the row changes, and RowHdrMouseMove fires on
			/// every move over a row.
			/// </summary>
			private void ProcessRowHdrMouseMove(int x, int y, MouseButtons button)
			{
				// mouse-move, row-hdr area, current=? previous=row-hdr area  mouse-not-pressed
				// moze len prlievat mouse over row a final event je RowHdrMouseMove
				// a final mouse data=row hdr area

				const iGMouseArea thisArea = iGMouseArea.RowHdr;

				if (!fMouseData.IsEmpty)
				{
					if (fMouseData.Area == iGMouseArea.Header)
						DoColHdrMouseLeaveWrapper();
					else if (fMouseData.Area == iGMouseArea.Cells)
						DoCellMouseLeaveWrapper();
					else if (fMouseData.Area == iGMouseArea.ResizeRow)
						DoRowResizeAreaMouseLeave();

					// A leave handler may have emptied the mouse data, and then nothing more is
					// done for this move.
					if (fMouseData.IsEmpty)
						return;
				}

				int rowIndex, rowHdrY, rowH;
				if (GetRowFromY(y, out rowIndex, out rowHdrY, out rowH))
				{
					// as we're in row hdr area without pressed button, update member values
					iGMouseEventsData newMouseData = new iGMouseEventsData(rowIndex, 1, - 1, 0, thisArea, IsAnyDropDownActive() ? iGControlState.Disabled : iGControlState.Normal, 
						new System.Drawing.Rectangle(GetRowHdrAreaLeft(), rowHdrY, fRowHeader.GetWidth(), rowH), new System.Drawing.Point(x, y), null, false, iGElemControl.None, button);

					// Enter and leave are raised only when the area or row changes. Moving within
					// the same row just refreshes the position, bounds and state.
					if ((fMouseData.IsEmpty) || (fMouseData.Area != thisArea) || (fMouseData.RowIndex != rowIndex))
					{
						// at this moment previous mouse data could be only from row hdr area (column hdr area somehow nuked stuff)
						if (!fMouseData.IsEmpty && fMouseData.Area == iGMouseArea.RowHdr)
						{
							// The leave is raised before fMouseData is replaced, because the event
							// arguments are built from the old row index and bounds.
							DoRowHdrMouseLeave();
							if (fMouseData.IsEmpty)
								return;
						}

						fMouseData = newMouseData;
						DoRowHdrMouseEnter();
						if (fMouseData.IsEmpty)
							return;
					}
					else
						fMouseData = newMouseData;

					DoRowHdrMouseMove(button);
					if (fMouseData.IsEmpty)
						return;
				}
				else
				{
					// The pointer is below the last row, so the hover state is dropped.
					if (!fMouseData.IsEmpty)
					{
						if (fMouseData.Area == thisArea)
							DoRowHdrMouseLeave();
						fMouseData = iGMouseEventsData.Empty;
					}
				}
			}

			/// <summary>
			/// Marks the data as pressed before raising RowHdrMouseDown, so handlers and the
			/// repaint see the pressed state. ModifierKeys is read once, so the event and the
			/// selection change use the same keys. A handler clearing DoDefault skips the selection
			/// change.
			/// </summary>
			private void ProcessRowHdrMouseDown(int x, int y, MouseButtons button)
			{
				fMouseData.MousePos = new Point(x, y);
				fMouseData.MousePosWhenPressed = fMouseData.MousePos;
				fMouseData.State = iGControlState.Pressed;
				fMouseData.Button = button;
				InvalidateMouseDataCellOnPressChangedIfRequired();
				Keys modifierKeys = ModifierKeys;

				bool doDefault = DoRowHdrMouseDown(button, modifierKeys);
				if (fMouseData.IsEmpty)
					return;

				if (doDefault)
					ChangeSelectionAndCurCellOnRowHdrMouseDown(modifierKeys);
			}

			/// <summary>
			/// Dragging in the row header can start a drag selection. This requires row mode, the
			/// left button, Selection move mode, a multi-select mode and a selectable pressed row.
			/// The row bounds passed on span the whole control width at the pressed row's Y. When
			/// the selection starts, RowHdrMouseMove is not raised.
			/// </summary>
			private void ProcessRowHdrMouseMovePressed(int x, int y, MouseButtons button)
			{
				fMouseData.MousePos = new Point(x, y);

				if (fRowMode)
				{
					bool doMouseMoveSelection = (fSelectionMode == iGSelectionMode.MultiExtended) || (fSelectionMode == iGSelectionMode.MultiSimple);
					bool selectionIsAllowed = CanSelectRow(fMouseData.RowIndex, false);
					bool startMovingSelection = (fMouseData.Button == MouseButtons.Left) && (fPressedMouseMoveMode == iGPressedMouseMoveMode.Selection) && doMouseMoveSelection && selectionIsAllowed;

					if (startMovingSelection)
					{
						int origRowIndex;
						int origColIndex;
						Rectangle origColBounds;

						// Selection starts only when no cell is found at the point or the cell's
						// row differs from the pressed row. A pointer still over its own row does
						// nothing here.
						if (!GetCellAtPointForMousePressedSelection(x, y, fMouseData.RowIndex, 0, out origRowIndex, out origColIndex, out origColBounds) || (origRowIndex != fMouseData.RowIndex))
						{
							Rectangle origRowBounds = new Rectangle(0, fMouseData.Bounds.Y, Width, fMouseData.Bounds.Height);
							if (StartMousePressedSelection(x, y, fMouseData.RowIndex, 0, origRowBounds, origRowIndex, origColIndex, origColBounds, button))
								return;
						}
					}
				}
				if (fMouseData.IsEmpty)
					return;

				DoRowHdrMouseMove(button);
			}

			/// <summary>
			/// On a left release, first stops any running mouse action, such as a drag selection.
			/// If one was stopped, hover processing reruns and neither RowHdrMouseUp nor a click is
			/// raised.
			/// </summary>
			private void ProcessRowHdrMouseUp(int x, int y, MouseButtons button)
			{
				if ((button == MouseButtons.Left) && StopAnyMouseAction(true))
				{
					// Passes Control.MouseButtons, the buttons still held, not the button just
					// released.
					ProcessMouseMove(x, y, MouseButtons);
					return;
				}

				Keys modifierKeys = ModifierKeys;
				bool doDefault = DoRowHdrMouseUp(button, modifierKeys);
				if (fMouseData.IsEmpty)
					return;

				// handle focus
				if (doDefault)
					ChangeSelectionOnRowHdrMouseUp();
				if (fMouseData.IsEmpty)
					return;

				// A click needs the state to be still Pressed and the left button used for both
				// the press and the release.
				if ((fMouseData.State == iGControlState.Pressed) &&
					(button == MouseButtons.Left) && (fMouseData.Button == MouseButtons.Left))
				{
					// processing Click() event
					System.Drawing.Rectangle rowHdrBounds = GetRowHdrBounds(fMouseData.RowIndex);
					// The bounds are fetched fresh, so a release outside the pressed row's header
					// gives no click.
					if (rowHdrBounds.Contains(x, y))
					{
						DoRowHdrClick(modifierKeys);
						if (fMouseData.IsEmpty)
							return;
					}
				}

				// reset states
				fMouseData.State = iGControlState.Normal;
				// Clearing the pressed state and repainting comes before ProcessMouseMove
				// re-evaluates which area the pointer is over.
				fMouseData.Button = MouseButtons.None;
				InvalidateMouseDataCellOnPressChangedIfRequired();

				ProcessMouseMove();
			}

			private void ProcessRowHdrDoubleClick()
			{
				DoRowHdrDoubleClick();
			}

			/// <summary>
			/// Built from fMouseData, so it must run while the data still describes the row being
			/// left.
			/// </summary>
			private void DoRowHdrMouseLeave()
			{
				iGRowHdrMouseEnterLeaveEventArgs e = new iGRowHdrMouseEnterLeaveEventArgs(fMouseData.RowIndex, fMouseData.Bounds);
				OnRowHdrMouseLeave(e);
				InvalidateMouseDataCellOnHotChangedIfRequired();
			}

			/// <summary>
			/// Runs after fMouseData has been set to the new row, so the event reports the row
			/// being entered.
			/// </summary>
			private void DoRowHdrMouseEnter()
			{
				iGRowHdrMouseEnterLeaveEventArgs e = new iGRowHdrMouseEnterLeaveEventArgs(fMouseData.RowIndex, fMouseData.Bounds);
				OnRowHdrMouseEnter(e);
				InvalidateMouseDataCellOnHotChangedIfRequired();
			}

			private void DoRowHdrMouseMove(MouseButtons button)
			{
				iGRowHdrMouseMoveEventArgs e = new iGRowHdrMouseMoveEventArgs(fMouseData.RowIndex, button, fMouseData.Bounds, fMouseData.MousePos);
				OnRowHdrMouseMove(e);
			}

			private bool DoRowHdrMouseDown(MouseButtons buttons, Keys modifierKeys)
			{
				iGRowHdrMouseDownEventArgs e = new iGRowHdrMouseDownEventArgs(fMouseData.RowIndex, buttons, fMouseData.Bounds, fMouseData.MousePos, modifierKeys);
				OnRowHdrMouseDown(e);
				// Handlers set DoDefault to false to suppress the default selection change.
				return e.DoDefault;
			}

			private bool DoRowHdrMouseUp(MouseButtons button, Keys modifierKeys)
			{
				iGRowHdrMouseUpEventArgs e = new iGRowHdrMouseUpEventArgs(fMouseData.RowIndex, button, fMouseData.Bounds, fMouseData.MousePos, modifierKeys);
				OnRowHdrMouseUp(e);
				// DoDefault false here skips ChangeSelectionOnRowHdrMouseUp.
				return e.DoDefault;
			}

			private void DoRowHdrClick(Keys modifierKeys)
			{
				iGRowHdrClickEventArgs e = new iGRowHdrClickEventArgs(fMouseData.RowIndex, fMouseData.Bounds, modifierKeys);
				OnRowHdrClick(e);
			}

			private void DoRowHdrDoubleClick()
			{
				iGRowHdrDoubleClickEventArgs e = new iGRowHdrDoubleClickEventArgs(fMouseData.RowIndex, fMouseData.Bounds);
				OnRowHdrDoubleClick(e);
			}

			#region RowHdr Action Events

			/// <summary>
			/// Raises the DoubleClick event.
			/// </summary>
			protected virtual void OnRowHdrDoubleClick(iGRowHdrDoubleClickEventArgs e)
			{
				// Each On* raiser invokes its delegate only if there are subscribers. A subclass
				// override that doesn't call the base method stops the event.
				if (fRowHdrDoubleClick != null)
					fRowHdrDoubleClick(this, e);
			}

			/// <summary>
			/// Raises the MouseDown event.
			/// </summary>
			protected virtual void OnRowHdrMouseDown(iGRowHdrMouseDownEventArgs e)
			{
				if (fRowHdrMouseDown != null)
					fRowHdrMouseDown(this, e);
			}

			/// <summary>
			/// Raises the MouseUp event.
			/// </summary>
			protected virtual void OnRowHdrMouseUp(iGRowHdrMouseUpEventArgs e)
			{
				if (fRowHdrMouseUp != null)
					fRowHdrMouseUp(this, e);
			}

			/// <summary>
			/// Raises the RowHdrMouseEnter event.
			/// </summary>
			protected virtual void OnRowHdrMouseEnter(iGRowHdrMouseEnterLeaveEventArgs e)
			{
				if (fRowHdrMouseEnter != null)
					fRowHdrMouseEnter(this, e);
			}

			/// <summary>
			/// Raises the RowHdrMouseLeave event.
			/// </summary>
			protected virtual void OnRowHdrMouseLeave(iGRowHdrMouseEnterLeaveEventArgs e)
			{
				if (fRowHdrMouseLeave != null)
					fRowHdrMouseLeave(this, e);
			}

			/// <summary>
			/// Raises the RowHdrMouseMove event.
			/// </summary>
			protected virtual void OnRowHdrMouseMove(iGRowHdrMouseMoveEventArgs e)
			{
				if (RowHdrMouseMove != null)
					RowHdrMouseMove(this, e);
			}

			/// <summary>
			/// Raises the ClickCell event.
			/// </summary>
			protected virtual void OnRowHdrClick(iGRowHdrClickEventArgs e)
			{
				if (fRowHdrClick != null)
					fRowHdrClick(this, e);
			}
			#endregion RowHdr Action Events

			#endregion RowHdr

			#region RowResizeArea

			/// <summary>
			/// Handles hovering over a row divider. The mouse data is rebuilt on entry, on a change
			/// of row, and on every move while the pointer is over the row header, so the enter
			/// logic runs again in those cases. Otherwise only IsOverRowHdr and the position are
			/// updated. The resize cursor is set unless a drop-down is active.
			/// </summary>
			private void ProcessRowResizeAreaMouseMove(int x, int y, int rowToResizeIndex, int rowToResizeY, int rowToResizeHeight, int minRowHeight, int maxRowHeight, MouseButtons button)
			{
				if (!fMouseData.IsEmpty)
				{
					if (fMouseData.Area == iGMouseArea.Header)
						DoColHdrMouseLeaveWrapper();
					else if (fMouseData.Area == iGMouseArea.RowHdr)
						DoRowHdrMouseLeave();
					else if (fMouseData.Area == iGMouseArea.Cells)
						DoCellMouseLeaveWrapper();

					if (fMouseData.IsEmpty)
						return;
				}

				// is resizeIndex row over RowHdr area? (the case with fRowResizeMode == iGRowResizeMode.RowHdrAndAllCols)
				bool isOverRowHdr = GetRowHdrAreaBounds().Contains(x, y);

				if (fMouseData.IsEmpty || (fMouseData.Area != iGMouseArea.ResizeRow) || (fMouseData.RowIndex != rowToResizeIndex) || isOverRowHdr)
				{
					// A previous resize hover on another row is left first, which repaints its hot
					// look and resets the cursor.
					if (!fMouseData.IsEmpty && fMouseData.Area == iGMouseArea.ResizeRow)
						DoRowResizeAreaMouseLeave();

					// The heights in iGResizeRowData start at 0 and are filled in on mouse down.
					// The bounds cover the row header column at the row's Y and height.
					fMouseData = new iGMouseEventsData(rowToResizeIndex, 1, - 1, 0, iGMouseArea.ResizeRow, IsAnyDropDownActive() ? iGControlState.Disabled : iGControlState.Normal, 
						new System.Drawing.Rectangle(GetRowHdrAreaLeft(), rowToResizeY, fRowHeader.GetWidth(), rowToResizeHeight), new System.Drawing.Point(x, y), new iGResizeRowData(0, 0, 0, minRowHeight, maxRowHeight, isOverRowHdr), false, iGElemControl.None, button);
					DoRowResizeMouseEnter();
				}
				else
				{
					iGResizeRowData data = (iGResizeRowData) fMouseData.Tag;
					// A repaint is needed only when the pointer crosses between the row header and
					// the cells, because the hot look depends on IsOverRowHdr.
					if (data.IsOverRowHdr != isOverRowHdr)
					{
						data.IsOverRowHdr = isOverRowHdr;
						fMouseData.Tag = data;
						InvalidateMouseDataCellOnHotChangedIfRequired();
					}

					fMouseData.MousePos = new Point(x, y);
				}

				if (!IsAnyDropDownActive())
					SetCursor(fCursorRowResize);
			}

			/// <summary>
			/// Finds the row whose bottom edge is near the pointer. The pointer must first pass the
			/// area filter for fRowResizeMode. Then y must fall in a band of radius pixels centered
			/// on a row's bottom edge, which is radius/2 = 3 px on each side for the base radius of
			/// 6. Finally a RequestRowResize handler may veto and supplies the min and max heights.
			/// For example, a row at Y=100 with height 20 has a resize band of y in [117, 123).
			/// </summary>
			private bool GetRowToResize(int x, int y, out int rowToResizeIndex, out int rowToResizeY, out int rowToResizeHeight, out int minRowHeight, out int maxRowHeight)
			{
				rowToResizeIndex = - 1;
				rowToResizeY = - 1;
				rowToResizeHeight = - 1;
				minRowHeight = - 1;
				maxRowHeight = - 1;

				if (fRowResizeMode == iGRowResizeMode.None)
					return false;

				if (fRowResizeMode == iGRowResizeMode.RowHdr)
				{
					Rectangle r1 = GetRowHdrAreaBounds();
					if (!r1.Contains(x, y))
						return false;
				}
				else if (fRowResizeMode == iGRowResizeMode.RowHdrAndFrozenCols)
				{
					Rectangle r1 = GetRowHdrAreaBounds();
					if (!r1.Contains(x, y))
					{
						Rectangle r2 = GetFrozenColsAreaBounds();
						if (!r2.Contains(x, y))
							return false;
					}
				}
				else if (fRowResizeMode == iGRowResizeMode.RowHdrAndAllCols)
				{
					// is x in rowhdr?
					System.Drawing.Rectangle r = GetRowHdrAreaBounds();
					if (!r.Contains(x, y))
					{
						// is x within a columns area (as it includes groupobj area)?
						int left = GetCellsAreaLeft_NoRightToLeft();
						// This width includes the group object level area. In right-to-left layout
						// the span is mirrored as Width - left - width.
						int width = fVisibleColsWidthPlusGroupObjectLevelArea;
						if (RightToLeft == RightToLeft.Yes)
							left = Width - left - width;
						if ((x < left) || (x >= left + width))
							return false;
					}
				}

				// is x in row resize area?
				if (!GetCellsAndRowHdrAreaBounds(true).Contains(x, y))
					return false;

				int baseRadius = 6;
				int minHeightRowSize = 2 * baseRadius;

				// When no row lies under y, the last visible row is still accepted if y is less
				// than 3 px past its bottom edge.
				if (!GetRowFromY(y, out rowToResizeIndex, out rowToResizeY, out rowToResizeHeight))
				{
					// last row may not be visible in client area. In this case check explicitly for last row
					if (fLastVisibleRowIndex < 0)
						return false;

					int lastRowY = RowToY(fLastVisibleRowIndex);
					int lastRowHeight = GetRowDataInternal(fLastVisibleRowIndex).Height;

					if (y >= lastRowY + lastRowHeight + baseRadius / 2)
						return false;

					rowToResizeIndex = fLastVisibleRowIndex;
					rowToResizeY = lastRowY;
					rowToResizeHeight = lastRowHeight;
				}
				else
				{
					// GetRowFromY could return some row which hegiht is less than 12 (which is Height where resize make sense).
					// we have to fix both rowToResizeX value and radius in these cases.
					// if y is over row which has height < 12 then moving row should be the prev row
					// VerticalPosition is changed if row is less than 12 (2 * radius)
					int radius = baseRadius;
					// Short rows get a narrower band. For example, height 8 gives radius 6 - (12 -
					// 8) = 2, which is 1 px on each side. Height 6 or less gives radius 0, and the
					// band is empty.
					if (rowToResizeHeight < minHeightRowSize)
					{
						radius -= minHeightRowSize - rowToResizeHeight;
						if (radius < 0)
							radius = 0;
					}

					bool isFirst = IsRowFirstVisible(rowToResizeIndex);

					// The top band of a row is the bottom band of the row above, so the previous
					// visible row is resized. Its Y is found by subtracting its height from the
					// current row's top.
					if ((!isFirst) && (y >= rowToResizeY - radius / 2) && (y < rowToResizeY + radius / 2))
					{
						rowToResizeIndex = GetPrevVisibleRow(rowToResizeIndex);
						rowToResizeHeight = GetRowDataInternal(rowToResizeIndex).Height;
						rowToResizeY = rowToResizeY - rowToResizeHeight;					
					}
					else if ((y < rowToResizeY + rowToResizeHeight - radius / 2) || (y >= rowToResizeY + rowToResizeHeight + radius / 2))
					{
						rowToResizeIndex = - 1;
						rowToResizeY = - 1;
						rowToResizeHeight = - 1;
						return false;
					}
				}

				if (DoRequestRowResize(rowToResizeIndex, out minRowHeight, out maxRowHeight))
					return true;
				else
					return false;
			}

			/// <summary>
			/// Walks backwards past hidden or collapsed rows and returns -1 if no visible row
			/// precedes rowIndex.
			/// </summary>
			private int GetPrevVisibleRow(int rowIndex)
			{
				CheckRowIndex(rowIndex);

				rowIndex--;
				while(rowIndex >= 0)
				{
					iGRowData rowData = GetRowDataInternal(rowIndex);
					if (IsRowVisible(rowData.Visible, rowData.ParentExpanded))
						return rowIndex;
					rowIndex--;
				}
				return - 1;
			}

			/// <summary>
			/// Only the left button starts a resize. The row's current height and the scroll value
			/// are recorded as the base, and later moves measure from them. Without immediate
			/// resizing, the tracking line is drawn at the row's current bottom.
			/// </summary>
			private void ProcessRowResizeAreaMouseDown(int x, int y, MouseButtons button)
			{
				if (button != MouseButtons.Left)
					return;

				fMouseData.State = iGControlState.Pressed;
				fMouseData.Button = button;
				fMouseData.MousePos = fMouseData.MousePosWhenPressed = new Point(x, y);
				iGResizeRowData res = (iGResizeRowData) fMouseData.Tag;
				res.BaseRowHeight = res.NewRowHeight = GetRowDataInternal(fMouseData.RowIndex).Height;
				res.BaseVScrollBarValue = fVScrollBar.Value;
				fMouseData.Tag = res;

				if (!fImmediateRowResizing)
					DrawHResizeLine(fMouseData.Bounds.Y + res.BaseRowHeight - 1);

				DoRowHeightStartChange(res.BaseRowHeight);
			}

			/// <summary>
			/// New height = base + vertical drag distance, clamped to at least 0, then to
			/// MaxHeight, then to MinHeight, so MinHeight wins if it exceeds MaxHeight. A negative
			/// limit means no limit. For example, base 20 with a drag of +15 gives 35, and
			/// MaxHeight 30 cuts it to 30.
			/// </summary>
			private void ProcessRowResizeAreaMouseMovePressed(int x, int y)
			{
				iGResizeRowData res = (iGResizeRowData) fMouseData.Tag;

				int newRowHeight = res.BaseRowHeight + (y - fMouseData.MousePosWhenPressed.Y);
				if (newRowHeight < 0)
					newRowHeight = 0;
				if ((res.MaxHeight >= 0) && (newRowHeight > res.MaxHeight))
					newRowHeight = res.MaxHeight;
				if ((res.MinHeight >= 0) && (newRowHeight < res.MinHeight))
					newRowHeight = res.MinHeight;

				if (fImmediateRowResizing)
				{
					// If the view has scrolled up since the press (posDelta > 0), growth is
					// reduced by up to that amount and the base values and press point shift with
					// it. For example, base scroll 50 and current 45 give posDelta 5. With the row
					// at 30 and a new height of 38, resizeDelta is 8, scrollDelta is 5, the height
					// becomes 33 and the press point moves down 5.
					int posDelta = res.BaseVScrollBarValue - fVScrollBar.Value;
					// vertical scrolling is necessary for resizing which increases rows height
					if (posDelta > 0)
					{
						int resizeDelta = newRowHeight - GetRowDataInternal(fMouseData.RowIndex).Height;
						// case, that's not possible (user wants to decrease the size now but we scrolled for increasing)
						if (resizeDelta > 0)
						{
							// get YES delta for scrolling - who likes less one (the case where newRoeheight is more than 1 pixel over the row height)
							// and do scrolling
							int scrollDelta;
							if (resizeDelta > posDelta)
								scrollDelta = posDelta;
							else
								scrollDelta = resizeDelta;

							res.BaseVScrollBarValue = res.BaseVScrollBarValue - scrollDelta;
							fMouseData.MousePosWhenPressed = new System.Drawing.Point(fMouseData.MousePosWhenPressed.X, fMouseData.MousePosWhenPressed.Y + scrollDelta);
							newRowHeight -= scrollDelta;
						}
					}

					SetRowHeight(fMouseData.RowIndex, newRowHeight, true);
					res.NewRowHeight = newRowHeight;
				}
				else if (newRowHeight != res.NewRowHeight)
				{
					// first Delete actual redhline
					DrawHResizeLine(fMouseData.Bounds.Y + res.NewRowHeight - 1);
					// then draw a new one
					res.NewRowHeight = newRowHeight;
					DrawHResizeLine(fMouseData.Bounds.Y + res.NewRowHeight - 1);
				}

				fMouseData.Tag = res;

				// RowHeightChanging is raised on every pressed move, even when the height is
				// unchanged.
				DoRowHeightChanging(newRowHeight);
			}

			/// <summary>
			/// The resize cursor check means a drag started while a drop-down was active, when the
			/// cursor was not set, is not treated as a resize.
			/// </summary>
			private bool IsResizingRow()
			{
				return (!fMouseData.IsEmpty && fMouseData.Area == iGMouseArea.ResizeRow &&
					fMouseData.State == iGControlState.Pressed && fMouseData.Button == MouseButtons.Left &&
					(Cursor == fCursorRowResize) );
			}

			/// <summary>
			/// Erases the tracking line and applies the height only when apply is true.
			/// RowHeightEndChange still reports NewRowHeight in both cases. Returns false when no
			/// resize is in progress.
			/// </summary>
			private bool StopResizingRow(bool apply)
			{
				if (IsResizingRow())
				{
					iGResizeRowData res = (iGResizeRowData) fMouseData.Tag;
					if (!fImmediateRowResizing)
					{
						DrawHResizeLine(fMouseData.Bounds.Y + res.NewRowHeight - 1);
						if (apply)
							SetRowHeight(fMouseData.RowIndex, res.NewRowHeight, true);
					}

					// reset adjust row height params
					fMouseData.State = iGControlState.Normal;
					fMouseData.Button = MouseButtons.None;
					// in case there's change of height we need to get updated bounds
					fMouseData.Bounds = GetRowHdrBounds(fMouseData.RowIndex);

					DoRowHeightEndChange(res.NewRowHeight);
					return true;
				}
				else
					return false;
			}

			private void ProcessRowResizeAreaMouseUp(int x, int y, MouseButtons button)
			{
				if (button != MouseButtons.Left)
					return;

				// After a resize finishes, hover processing reruns at the release point.
				if (StopResizingRow(true))
				{
					ProcessMouseMove(x, y, MouseButtons);
					return;
				}

				fMouseData.State = iGControlState.Normal;
				fMouseData.Button = MouseButtons.None;

				ProcessMouseMove(x, y, MouseButtons);
			}

			private void ProcessRowResizeAreaDoubleClick()
			{
				// Auto-sizing runs only if no handler cleared DoDefault and the mouse data still
				// holds a row.
				if (DoRowDividerDoubleClick())
				{
					if (!fMouseData.IsEmpty)
					{
						// saving row to auto-resize on stack because EmptyMouse() will remove it from there
						int rowToAutoSize = fMouseData.RowIndex;
						EmptyMouse();
						AutoHeightRow(rowToAutoSize);
					}
				}
			}

			/// <summary>
			/// Resets the cursor that ProcessRowResizeAreaMouseMove set on entry.
			/// </summary>
			private void DoRowResizeAreaMouseLeave()
			{
				InvalidateMouseDataCellOnHotChangedIfRequired();
				SetCursor(null);
			}

			private void DoRowResizeMouseEnter()
			{
				InvalidateMouseDataCellOnHotChangedIfRequired();
			}

			private bool DoRequestRowResize(int rowIndex, out int minHeight, out int maxHeight)
			{
				iGRequestRowResizeEventArgs e = new iGRequestRowResizeEventArgs(rowIndex);
				OnRequestRowResize(e);
				minHeight = e.MinHeight;
				maxHeight = e.MaxHeight;
				// MinHeight and MaxHeight come from the handler. Values below 0 are ignored by the
				// clamp during dragging.
				return e.AllowResizing; 
			}

			private void DoRowHeightStartChange(int height)
			{
				// All row height events report fMouseData.RowIndex, so they must be raised while
				// the mouse data still holds the resized row.
				iGRowHeightEventArgs e = new iGRowHeightEventArgs(fMouseData.RowIndex, height);
				OnRowHeightStartChange(e);
			}

			private void DoRowHeightEndChange(int height)
			{
				iGRowHeightEventArgs e = new iGRowHeightEventArgs(fMouseData.RowIndex, height);
				OnRowHeightEndChange(e);
			}

			private void DoRowHeightChanging(int height)
			{
				iGRowHeightEventArgs e = new iGRowHeightEventArgs(fMouseData.RowIndex, height);
				OnRowHeightChanging(e);
			}

			private bool DoRowDividerDoubleClick()
			{
				iGRowDividerDoubleClickEventArgs e = new iGRowDividerDoubleClickEventArgs(fMouseData.RowIndex);
				OnRowDividerDoubleClick(e);
				return e.DoDefault;
			}

			#region RowResizeArea Events

			/// <summary>
			/// Raises the RequestRowResize event.
			/// </summary>
			protected virtual void OnRequestRowResize(iGRequestRowResizeEventArgs e)
			{
				if (RequestRowResize != null)
					RequestRowResize(this, e);
			}

			/// <summary>
			/// Raises the RowHeightStartChange event.
			/// </summary>
			protected virtual void OnRowHeightStartChange(iGRowHeightEventArgs e)
			{
				if (fRowHeightStartChange != null)
					fRowHeightStartChange(this, e);
			}

			/// <summary>
			/// Raises the RowHeightChanging event.
			/// </summary>
			protected virtual void OnRowHeightChanging(iGRowHeightEventArgs e)
			{
				if (fRowHeightChanging != null)
					fRowHeightChanging(this, e);
			}

			/// <summary>
			/// Raises the RowHeightEndChange event.
			/// </summary>
			protected virtual void OnRowHeightEndChange(iGRowHeightEventArgs e)
			{
				if (fRowHeightEndChange != null)
					fRowHeightEndChange(this, e);
			}

			/// <summary>
			/// Raises the RowDividerDoubleClick event.
			/// </summary>
			protected virtual void OnRowDividerDoubleClick(iGRowDividerDoubleClickEventArgs e)
			{
				if (RowDividerDoubleClick != null)
					RowDividerDoubleClick(this, e);
			}
			#endregion RowResizeArea Events
			#endregion RowResizeArea
			#endregion mouse actions

			#region properties

			/// <summary>
			/// Indicates whether row should be resized immediately when user is dragging the edge
			/// of the rows's header.
			/// </summary>
			[Category("Behavior")]
			[Description("Determines whether a row should be resized immediately as the user is dragging the edge of the rows's header.")]
			[DefaultValueAttribute(true)]
			public bool ImmediateRowResizing
			{
				// When false, dragging moves only a tracking line and the height is applied on
				// release.
				get {return fImmediateRowResizing;}
				set {fImmediateRowResizing = value;}
			}

			/// <summary>
			/// Determines the areas of the grid where user can resize row by using the mouse.
			/// </summary>
			[Category("Behavior")]
			[Description("Determines the areas of the grid where rows can be resized by using the mouse.")]
			[DefaultValueAttribute(iGRowResizeMode.RowHdr)]
			public iGRowResizeMode RowResizeMode
			{
				// GetRowToResize reads this on every call, so a change takes effect on the next
				// mouse move.
				get {return fRowResizeMode;}
				set {fRowResizeMode = value;}
			}
			#endregion properties

			#region ColHdr Action Events

			/// <summary>
			/// Occurs when a column header is clicked.
			/// </summary>
			[Category("Column Header Action")]
			[Description("Occurs when a column header is clicked.")]
			public event iGColHdrClickEventHandler ColHdrClick;

			/// <summary>
			/// Occurs when a column header is double-clicked.
			/// </summary>
			[Category("Column Header Action")]
			[Description("Occurs when a column header is double-clicked.")]
			public event iGColHdrDoubleClickEventHandler ColHdrDoubleClick;
			#endregion ColHdr Action Events
		}
	#endregion iGrid control
}
