/*
 * Exposes the grid's grouping, sorting, frozen-area and scroll-bar settings as properties and
 * events of the iGrid control. Most setters return early when the value is unchanged, store it in
 * a backing field, and repaint only while fRedraw is set, calling AdjustScrollBars before
 * Invalidate when layout is affected. The settings objects GroupBox, FrozenArea, ScrollBarSettings
 * and the two scroll bars are created on first read and then kept. Changing the frozen row count
 * shifts the stored first-visible row position and, in stay-sorted mode, moves rows back into
 * sorted order. SortByLevels, StaySorted and TreeCol refuse certain combinations with each other
 * or with existing group rows, and the events keep their handler lists in backing fields under a
 * lock.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows.Forms;

namespace EvteRio.Windows.iGridLib
{
  public partial class iGrid : Control, ISupportInitialize
  {
    /// <summary>Determines whether to scroll the group rows horizontally.</summary>
    [Description("Determines whether to scroll the group rows horizontally.")]
    [DefaultValue(false)]
    [Category("Behavior")]
    public bool ScrollGroupRows
    {
      get
      {
        return this.fScrollGroupRows;
      }
      set
      {
        // An equal value returns before anything is stored or repainted.
        if (this.fScrollGroupRows == value)
          return;
        this.fScrollGroupRows = value;
        // While fRedraw is false only the field is stored and no repaint is requested.
        if (!this.fRedraw)
          return;
        this.Invalidate();
      }
    }

    /// <summary>
    /// Determines whether to take into account row levels when sorting.
    /// </summary>
    [Category("Behavior")]
    [Description("Determines whether to take into account row levels when sorting.")]
    [DefaultValue(false)]
    public bool SortByLevels
    {
      get
      {
        return this.fSortByLevels;
      }
      set
      {
        // Turning it on is rejected while stay sorted mode is on, because the two modes cannot be
        // combined.
        if (value && this.fStaySorted)
          throw new Exception("Cannot sort hierarchically in stay sorted mode");
        // Turning it off, or turning it on while stay sorted mode is off, is only stored; no sort
        // or repaint is started here.
        this.fSortByLevels = value;
      }
    }

    /// <summary>
    /// Toggling it first refits the columns when AutoResizeCols is on, then, only while redraw is
    /// enabled, recomputes the scroll bars and repaints, in that order.
    /// </summary>
    internal bool GroupBoxVisible
    {
      get
      {
        return this.fGroupBoxVisible;
      }
      set
      {
        if (this.fGroupBoxVisible == value)
          return;
        this.fGroupBoxVisible = value;
        if (this.fAutoResizeCols)
          this.DoAutoResizeCols(0, 0, false, true);
        if (!this.fRedraw)
          return;
        this.AdjustScrollBars();
        this.Invalidate();
      }
    }

    /// <summary>
    /// The set of properties which allow you to set up the group box.
    /// </summary>
    [TypeConverter("EvteRio.Windows.iGridLib.Design.iGExpandableTypeConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("iGrid Areas"), Description("The set of properties which allow you to set up the group box.")]
    public iGGroupBox GroupBox
    {
      get
      {
        // Created once on first read, bound to this grid, and returned on every later read.
        if (this.fGroupBoxObject == null)
          this.fGroupBoxObject = new iGGroupBox(this);
        return this.fGroupBoxObject;
      }
    }

    /// <summary>Determines whether to include a column name in the text of the automatically created group rows if possible.</summary>
    [Description("Determines whether to include a column name in the text of the automatically created group rows if possible.")]
    [Category("Behavior")]
    [DefaultValue(true)]
    public bool PrefixGroupValues
    {
      get
      {
        return this.fPrefixGroupValues;
      }
      set
      {
        // Only stored; this setter neither regroups rows nor repaints.
        this.fPrefixGroupValues = value;
      }
    }

    /// <summary>
    /// Determines whether to take into account the header and/or cells of the column when adjusting its width.
    /// </summary>
    [DefaultValue(iGAutoWidthColMode.HeaderAndCells), Category("Behavior"), Description("Determines whether to take into account the header and/or cells of the column when adjusting its width.")]
    public iGAutoWidthColMode AutoWidthColMode
    {
      get
      {
        return this.fAutoWidthColMode;
      }
      set
      {
        // Only stored; column widths are not recalculated by this setter.
        this.fAutoWidthColMode = value;
      }
    }

    /// <summary>
    /// Determines whether to keep the width of all the columns equal to the width of the grid's client area.
    /// </summary>
    [DefaultValue(false), Category("Behavior"), Description("Determines whether to keep the width of all the columns equal to the width of the grid's client area.")]
    public bool AutoResizeCols
    {
      get
      {
        return this.fAutoResizeCols;
      }
      set
      {
        if (this.fAutoResizeCols == value)
          return;
        this.fAutoResizeCols = value;
        // Turning it on clears the remembered old column widths before fitting the columns at
        // once; turning it off only clears the flag and leaves the current widths.
        if (this.fAutoResizeCols)
        {
          this.NullOldColWidths();
          this.DoAutoResizeCols(true, true);
        }
      }
    }

    /// <summary>
    /// Determines whether to take into account the row header and/or cells of a row when adjusting its height.
    /// </summary>
    [DefaultValue(iGAutoHeightRowMode.RowHdrAndCells), Category("Behavior"), Description("Determines whether to take into account the row header and/or cells of a row when adjusting its height.")]
    public iGAutoHeightRowMode AutoHeightRowMode
    {
      get
      {
        return this.fAutoHeightRowMode;
      }
      set
      {
        // Only stored; row heights are not recalculated by this setter.
        this.fAutoHeightRowMode = value;
      }
    }

    /// <summary>
    /// The set of properties which allow you to set up the frozen rows and columns.
    /// </summary>
    [Category("iGrid Areas"), TypeConverter("EvteRio.Windows.iGridLib.Design.iGExpandableTypeConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("The set of properties which allow you to set up the frozen rows and columns.")]
    public iGFrozenArea FrozenArea
    {
      get
      {
        // Created on first read and reused for the lifetime of the grid.
        if (this.fFrozenArea == null)
          this.fFrozenArea = new iGFrozenArea(this);
        return this.fFrozenArea;
      }
    }

    internal int FrozenRowCount
    {
      get
      {
        return this.fFrozenRowCount;
      }
      set
      {
        // A negative count throws ArgumentOutOfRangeException before any field changes.
        if (value < 0)
          throw new ArgumentOutOfRangeException();
        if (this.fFrozenRowCount == value)
          return;
        // delta is the signed change, never zero here because equal values already returned; going
        // from 5 to 3 frozen rows gives -2.
        int delta = value - this.fFrozenRowCount;
        this.fFrozenRowCount = value;
        // The stored first-visible-row position is kept in step only when redraw is on and the
        // grid can scroll vertically; otherwise it is left as is.
        if (this.fRedraw && this.IsScrollableVert())
        {
          // If the first visible scrolling row now lies inside the frozen area, the stored
          // position and vertical scroll bar are reset instead of being patched by row heights.
          if (this.fFirstVisibleOnScreenRowIndex < this.fFrozenRowCount)
          {
            this.NullFirstVisibleOnScreenRow();
            this.NullVScrollBar();
          }
          else if (delta > 0)
          {
            // The newly frozen rows are the last delta rows below the new count. Only visible rows
            // in expanded parents are counted. For example, going from 2 to 4 frozen rows with
            // rows 3 and 2 at 20 pixels each adds 40 to the first-visible Y.
            int rowIndex = this.fFrozenRowCount - 1;
            while (delta > 0)
            {
              iGRowData rowDataInternal = this.GetRowDataInternal(rowIndex);
              if (this.IsRowVisible(rowDataInternal.Visible, rowDataInternal.ParentExpanded))
                this.fFirstVisibleOnScreenRowY += rowDataInternal.Height;
              --rowIndex;
              --delta;
            }
            // The gap between the scroll bar value and the updated Y is passed on; with value 100
            // and Y raised to 60, the call receives 40.
            this.AdjustFirstVisibleOnScreenRow_Plus(this.fVScrollBar.Value - this.fFirstVisibleOnScreenRowY);
          }
          else
          {
            // Rows that left the frozen area start at the new count and run upward through delta
            // rows. Their visible heights are taken back off the first-visible Y.
            int remaining = delta;
            int rowIndex = this.fFrozenRowCount;
            while (remaining < 0)
            {
              iGRowData rowDataInternal = this.GetRowDataInternal(rowIndex);
              if (this.IsRowVisible(rowDataInternal.Visible, rowDataInternal.ParentExpanded))
                this.fFirstVisibleOnScreenRowY -= rowDataInternal.Height;
              ++rowIndex;
              ++remaining;
            }
            // The same gap is passed after shrinking; with value 100 and Y lowered to 20, the call
            // receives 80.
            this.AdjustFirstVisibleOnScreenRow_Minus(this.fVScrollBar.Value - this.fFirstVisibleOnScreenRowY);
          }
        }
        // Only in stay-sorted mode with unsorted frozen rows, and only when some row lies beyond
        // the new frozen count, are the rows that left the frozen area moved to their sorted
        // places.
        if (delta < 0 && this.fStaySorted && (!this.fSortFrozenRows && this.fRowCount > this.fFrozenRowCount))
        {
          // One buffer sized to the column count is refilled by GetRowCells for each row.
          iGCellData[] cells = new iGCellData[this.fColCount];
          // The loop runs from the last formerly frozen row up to the new count; going from 5 to 3
          // processes row 4, then row 3.
          for (int rowIndex = this.fFrozenRowCount - delta - 1; rowIndex >= this.fFrozenRowCount; --rowIndex)
          {
            this.GetRowCells(rowIndex, cells);
            iGRowData rowDataInternal = this.GetRowDataInternal(rowIndex);
            // GetRowBeforeToInsert gets the row's type, cell style and freshly read cells;
            // MoveRowsInternal then moves this single row to one less than the returned index.
            int insertIndex = this.GetRowBeforeToInsert(rowDataInternal.Type, rowDataInternal.CellStyle, cells, rowIndex, rowIndex + 1, false);
            this.MoveRowsInternal(rowIndex, 1, insertIndex - 1, false);
          }
        }
        // Scroll bars and painting are refreshed after any reordering so they reflect the final
        // row positions; while redraw is suspended, resuming it does this.
        if (!this.fRedraw)
          return;
        this.AdjustScrollBars();
        this.Invalidate();
      }
    }

    /// <summary>
    /// The backing field holds the count plus one and the getter subtracts it again, so setting 2
    /// stores 3 and reads back 2.
    /// </summary>
    internal int FrozenColCount
    {
      get
      {
        return this.fFrozenColCount - 1;
      }
      set
      {
        if (value < 0)
          throw new ArgumentOutOfRangeException();
        int storedCount = value + 1;
        if (this.fFrozenColCount == storedCount)
          return;
        // When the new boundary lies inside the column range, the columns on either side of it in
        // fColsMap must be separable per CanSeparateCols, otherwise ArgumentException is thrown
        // and nothing is stored; a stored 3 of 6 columns checks map entries 2 and 3.
        if (storedCount < this.fColCount && storedCount > 0 && !this.CanSeparateCols(this.fColsMap[storedCount - 1], this.fColsMap[storedCount], null))
          throw new ArgumentException("Invalid span cols value");
        this.fFrozenColCount = storedCount;
        // fRowTextStartColNear is raised to at least the new stored count; a larger value is kept.
        if (this.fRowTextStartColNear < storedCount)
          this.fRowTextStartColNear = storedCount;
        if (!this.fRedraw)
          return;
        this.AdjustScrollBars();
        this.Invalidate();
      }
    }

    /// <summary>
    /// The common parameters for the both vertical and horizontal scroll bars.
    /// </summary>
    [Category("iGrid Areas"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Description("The common parameters for the both vertical and horizontal scroll bars.")]
    public iGScrollBarSettings ScrollBarSettings
    {
      get
      {
        // Created on first read and shared by both scroll bars' settings from then on.
        if (this.fScrollBarSettings == null)
          this.fScrollBarSettings = new iGScrollBarSettings(this);
        return this.fScrollBarSettings;
      }
    }

    /// <summary>
    /// The set of the properties which allow you to set up the vertical scroll bar.
    /// </summary>
    [Description("The set of the properties which allow you to set up the vertical scroll bar."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("iGrid Areas")]
    public iGScrollBar VScrollBar
    {
      get
      {
        // Created on first read with true for the vertical bar, then reused.
        if (this.fVScrollObject == null)
          this.fVScrollObject = new iGScrollBar(this, true);
        return this.fVScrollObject;
      }
    }

    /// <summary>
    /// The set of the properties which allow you to set up the horizontal scroll bar.
    /// </summary>
    [Description("The set of the properties which allow you to set up the horizontal scroll bar."), Category("iGrid Areas"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public iGScrollBar HScrollBar
    {
      get
      {
        // Created on first read with false for the horizontal bar, then reused.
        if (this.fHScrollObject == null)
          this.fHScrollObject = new iGScrollBar(this, false);
        return this.fHScrollObject;
      }
    }

    /// <summary>
    /// Only turning it on while stay sorted mode is on reorders rows; turning it off, or any change
    /// with stay sorted off, just stores the flag.
    /// </summary>
    internal bool SortFrozenRows
    {
      get
      {
        return this.fSortFrozenRows;
      }
      set
      {
        if (this.fSortFrozenRows == value)
          return;
        this.fSortFrozenRows = value;
        if (!this.fStaySorted || !this.fSortFrozenRows)
          return;
        // With rows beyond the frozen area, each frozen row is reinserted from the last to the
        // first, so 3 frozen rows process rows 2, 1 and 0; when the row count does not exceed the
        // frozen count, a full Sort runs instead.
        if (this.fRowCount > this.fFrozenRowCount)
        {
          iGCellData[] cells = new iGCellData[this.fColCount];
          for (int rowIndex = this.fFrozenRowCount - 1; rowIndex >= 0; --rowIndex)
          {
            this.GetRowCells(rowIndex, cells);
            iGRowData rowDataInternal = this.GetRowDataInternal(rowIndex);
            int insertIndex = this.GetRowBeforeToInsert(rowDataInternal.Type, rowDataInternal.CellStyle, cells, rowIndex, rowIndex + 1, false);
            this.MoveRowsInternal(rowIndex, 1, insertIndex - 1, false);
          }
          // Scroll bars and painting are refreshed here only for the reinsertion branch; the Sort
          // branch adjusts neither in this setter.
          if (!this.fRedraw)
            return;
          this.AdjustScrollBars();
          this.Invalidate();
        }
        else
          this.Sort();
      }
    }

    /// <summary>
    /// The column which the tree buttons and branches are displayed in.
    /// </summary>
    [Category("Behavior"), TypeConverter("EvteRio.Windows.iGridLib.Design.iGColListConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("The column which the tree buttons and branches are displayed in.")]
    public iGCol TreeCol
    {
      // Each read builds a new iGCol wrapper for fTreeColIndex, or returns null when no tree
      // column is set.
      get
      {
        if (!this.IsTreeColSpecified())
          return null;
        return new iGCol(this, this.fTreeColIndex);
      }
      set
      {
        int colIndex;
        // Null is stored as -1, the index used when no tree column is set.
        if (value == null)
        {
          colIndex = -1;
        }
        else
        {
          colIndex = value.fIndex;
          if (this.IsExtraCol(colIndex))
            throw new ArgumentException("Only the normal columns can contain the tree");
        }
        if (this.fTreeColIndex == colIndex)
          return;
        // A tree column cannot be set while group rows exist, but it can still be cleared to null;
        // extra columns were already refused above.
        if (colIndex != -1 && this.GetGroupRowCount() > 0)
          throw new Exception("Group row count is greater than zero");
        this.fTreeColIndex = colIndex;
        if (!this.fRedraw)
          return;
        this.Invalidate();
      }
    }

    [Browsable(false)]
    public iGSortObject SortObject
    {
      get
      {
        // AdjustSortObject runs on every read, before the object is returned.
        this.AdjustSortObject();
        return this.fSortObject;
      }
    }

    [Browsable(false)]
    public iGSortObject GroupObject
    {
      get
      {
        // Created on first read with the column count of that moment and the group flag set; this
        // getter never recreates it when the column count changes.
        if (this.fGroupObject == null)
          this.fGroupObject = new iGSortObject(this.fColCount, this, true);
        return this.fGroupObject;
      }
    }

    [DefaultValue(false), Description("Determines whether a row changes its index according to the SortObject when the Value or other meaningful property of a cell in this row is changed."), Category("Behavior")]
    public bool StaySorted
    {
      get
      {
        return this.fStaySorted;
      }
      set
      {
        if (this.fStaySorted == value)
          return;
        // Turning it on is refused while group rows exist or SortByLevels is on, checked in that
        // order; turning it off keeps the current row order.
        if (value)
        {
          if (this.GetGroupRowCount() > 0)
            throw new Exception("Group row count is greater than zero");
          if (this.fSortByLevels)
            throw new Exception("StaySorted is not compatible with SortHierarchically");
        }
        this.fStaySorted = value;
        // Turning it on sorts the rows at once, so the grid starts out in order.
        if (value)
          this.Sort();
      }
    }

    [Category("Appearance")]
    [Description("Occurs when the grid is determining a tree button's Y-coordinate. Allows you to customize the Y-coordinate.")]
    public event iGAdjustTreeButtonLocationEventHandler AdjustTreeButtonLocation
    {
      // Handlers are chained into fAdjustTreeButtonLocation; Synchronized makes add and remove
      // lock this grid instance, so concurrent subscriptions cannot lose each other's handlers.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fAdjustTreeButtonLocation = (iGAdjustTreeButtonLocationEventHandler) Delegate.Combine(this.fAdjustTreeButtonLocation, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        // Removing a handler that was never added leaves the chain unchanged; removing the last
        // one sets the field to null.
        this.fAdjustTreeButtonLocation = (iGAdjustTreeButtonLocationEventHandler) Delegate.Remove(this.fAdjustTreeButtonLocation, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the width of the vertical scroll bar is changed.")]
    public event EventHandler VScrollBarWidthChanged
    {
      // Same locked chaining pattern, stored in fVScrollBarWidthChanged.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarWidthChanged = (EventHandler) Delegate.Combine(this.fVScrollBarWidthChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarWidthChanged = (EventHandler) Delegate.Remove(this.fVScrollBarWidthChanged, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the height of the horizontal scroll bar is changed.")]
    public event EventHandler HScrollBarHeightChanged
    {
      // Handlers accumulate in fHScrollBarHeightChanged; adding null leaves the chain unchanged.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fHScrollBarHeightChanged = (EventHandler) Delegate.Combine(this.fHScrollBarHeightChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fHScrollBarHeightChanged = (EventHandler) Delegate.Remove(this.fHScrollBarHeightChanged, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the vertical scroll bar is shown or hided.")]
    public event EventHandler VScrollBarVisibleChanged
    {
      // Stored in fVScrollBarVisibleChanged under the instance lock.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarVisibleChanged = (EventHandler) Delegate.Combine(this.fVScrollBarVisibleChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarVisibleChanged = (EventHandler) Delegate.Remove(this.fVScrollBarVisibleChanged, value);
      }
    }

    [Description("Occurs when the horizontal scroll bar is shown or hided.")]
    [Category("Scroll Bars")]
    public event EventHandler HScrollBarVisibleChanged
    {
      // Stored in fHScrollBarVisibleChanged under the instance lock.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fHScrollBarVisibleChanged = (EventHandler) Delegate.Combine(this.fHScrollBarVisibleChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fHScrollBarVisibleChanged = (EventHandler) Delegate.Remove(this.fHScrollBarVisibleChanged, value);
      }
    }

    [Description("Occurs when the scroll box of the vertical scroll bar has been moved by either a mouse or keyboard action.")]
    [Category("Scroll Bars")]
    public event iGScrollEventHandler VScrollBarScroll
    {
      // Subscribers are chained in fVScrollBarScroll with the iGScrollEventHandler signature.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarScroll = (iGScrollEventHandler) Delegate.Combine(this.fVScrollBarScroll, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarScroll = (iGScrollEventHandler) Delegate.Remove(this.fVScrollBarScroll, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the scroll box of the horizontal scroll bar has been moved by either a mouse or keyboard action.")]
    public event iGScrollEventHandler HScrollBarScroll
    {
      // Subscribers are chained in fHScrollBarScroll with the iGScrollEventHandler signature.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fHScrollBarScroll = (iGScrollEventHandler) Delegate.Combine(this.fHScrollBarScroll, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fHScrollBarScroll = (iGScrollEventHandler) Delegate.Remove(this.fHScrollBarScroll, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the Value property of the vertical scroll bar has changed, either by the user or programmatically.")]
    public event EventHandler VScrollBarValueChanged
    {
      // Stored in fVScrollBarValueChanged; adding the same handler twice keeps both entries in the
      // chain.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarValueChanged = (EventHandler) Delegate.Combine(this.fVScrollBarValueChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarValueChanged = (EventHandler) Delegate.Remove(this.fVScrollBarValueChanged, value);
      }
    }

    [Description("Occurs when the Value property of the horizontal scroll bar has changed, either by the user or programmatically.")]
    [Category("Scroll Bars")]
    public event EventHandler HScrollBarValueChanged
    {
      // Stored in fHScrollBarValueChanged; each remove takes off one matching entry.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fHScrollBarValueChanged = (EventHandler) Delegate.Combine(this.fHScrollBarValueChanged, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fHScrollBarValueChanged = (EventHandler) Delegate.Remove(this.fHScrollBarValueChanged, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the foreground of a custom button of the vertical scroll bar is redrawn.")]
    public event iGScrollBarCustomButtonDrawEventHandler VScrollBarCustomButtonDrawForeground
    {
      // Custom-button foreground handlers for the vertical bar go into
      // fVScrollBarCustomButtonDrawForeground.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonDrawForeground = (iGScrollBarCustomButtonDrawEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonDrawForeground, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonDrawForeground = (iGScrollBarCustomButtonDrawEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonDrawForeground, value);
      }
    }

    [Description("Occurs when the background of a custom button of the vertical scroll bar is redrawn.")]
    [Category("Scroll Bars")]
    public event iGScrollBarCustomButtonDrawEventHandler VScrollBarCustomButtonDrawBackground
    {
      // Custom-button background handlers for the vertical bar go into
      // fVScrollBarCustomButtonDrawBackground.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonDrawBackground = (iGScrollBarCustomButtonDrawEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonDrawBackground, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonDrawBackground = (iGScrollBarCustomButtonDrawEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonDrawBackground, value);
      }
    }

    [Description("Occurs when the mouse pointer is over a custom button of the vertical scroll bar and a mouse button is pressed.")]
    [Category("Scroll Bars")]
    public event iGScrollBarCustomButtonMouseDownUpEventHandler VScrollBarCustomButtonMouseDown
    {
      // Mouse-down handlers share the down/up delegate type and are chained in
      // fVScrollBarCustomButtonMouseDown.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonMouseDown = (iGScrollBarCustomButtonMouseDownUpEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonMouseDown, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonMouseDown = (iGScrollBarCustomButtonMouseDownUpEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonMouseDown, value);
      }
    }

    [Description("Occurs when the mouse pointer is over a custom button of the vertical scroll bar and a mouse button is released.")]
    [Category("Scroll Bars")]
    public event iGScrollBarCustomButtonMouseDownUpEventHandler VScrollBarCustomButtonMouseUp
    {
      // Mouse-up handlers use the same delegate type as mouse-down and are chained in
      // fVScrollBarCustomButtonMouseUp.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonMouseUp = (iGScrollBarCustomButtonMouseDownUpEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonMouseUp, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonMouseUp = (iGScrollBarCustomButtonMouseDownUpEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonMouseUp, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the mouse pointer enters a custom button of the vertical scroll bar.")]
    public event iGScrollBarCustomButtonMouseEnterLeaveEventHandler VScrollBarCustomButtonMouseEnter
    {
      // Enter handlers share the enter/leave delegate type and are chained in
      // fVScrollBarCustomButtonMouseEnter.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonMouseEnter = (iGScrollBarCustomButtonMouseEnterLeaveEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonMouseEnter, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonMouseEnter = (iGScrollBarCustomButtonMouseEnterLeaveEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonMouseEnter, value);
      }
    }

    [Category("Scroll Bars")]
    [Description("Occurs when the mouse pointer leaves a custom button of the vertical scroll bar.")]
    public event iGScrollBarCustomButtonMouseEnterLeaveEventHandler VScrollBarCustomButtonMouseLeave
    {
      // Leave handlers use the same delegate type as enter and are chained in
      // fVScrollBarCustomButtonMouseLeave under the instance lock.
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.fVScrollBarCustomButtonMouseLeave = (iGScrollBarCustomButtonMouseEnterLeaveEventHandler) Delegate.Combine(this.fVScrollBarCustomButtonMouseLeave, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.fVScrollBarCustomButtonMouseLeave = (iGScrollBarCustomButtonMouseEnterLeaveEventHandler) Delegate.Remove(this.fVScrollBarCustomButtonMouseLeave, value);
      }
    }
  }
}
