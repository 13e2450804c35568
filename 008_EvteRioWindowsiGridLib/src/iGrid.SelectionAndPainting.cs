using System;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace EvteRio.Windows.iGridLib
{
    #region iGrid
    /// <summary>
    /// Represents the iGrid grid control. Allows you to display and edit tabular data.
    /// </summary>
    public partial class iGrid : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
    {
        #region Events
        /// <summary>
        /// Occurs when the selection with mouse pressed move is started.
        /// </summary>
        [Category("Selection"), Description("Occurs when selection with mouse pressed move is started.")]
        public event iGSelectionStartEndChangeEventHandler	SelectionStartChange
        {
            // Subscriptions are stored in the fSelectionStartChange delegate field.
            add { fSelectionStartChange += value; }
            remove { fSelectionStartChange -= value; }
        }
        /// <summary>
        /// Occurs while the selection is changing with mouse pressed move.
        /// </summary>
        [Category("Selection"), Description("Occurs while the selection is changing with mouse pressed move.")]
        public event iGSelectionChangingEventHandler SelectionChanging
        {
            // Subscriptions are stored in the fSelectionChanging delegate field.
            add { fSelectionChanging += value; }
            remove { fSelectionChanging -= value; }
        }
        /// <summary>
        /// Occurs when the selection has been changed with mouse pressed move.
        /// </summary>
        [Category("Selection"), Description("Occurs when the selection has been changed with mouse pressed move.")]
        public event iGSelectionStartEndChangeEventHandler	SelectionEndChange
        {
            // Subscriptions are stored in the fSelectionEndChange delegate field.
            add { fSelectionEndChange += value; }
            remove { fSelectionEndChange -= value; }
        }
        /// <summary>
        /// Occurs when the current cell is changed.
        /// </summary>
        [Category("Selection"), Description("Occurs when the current cell is changed.")]
        public event System.EventHandler CurCellChanged
        {
            // Subscriptions are stored in the fCurCellChanged delegate field.
            add { fCurCellChanged += value; }
            remove { fCurCellChanged -= value; }
        }
        /// <summary>
        /// Occurs when the current cell is about to be changed by the user.
        /// </summary>
        [Category("Selection"), Description("Occurs when the current cell is about to be changed by the user.")]
        public event iGCurCellChangeRequestEventHandler CurCellChangeRequest
        {
            // Subscriptions are stored in the fCurCellChangeRequest delegate field.
            add { fCurCellChangeRequest += value; }
            remove { fCurCellChangeRequest -= value; }
        }
        /// <summary>
        /// Occurs when the current row is changed.
        /// </summary>
        [Category("Selection"), Description("Occurs when the current row is changed.")]
        public event System.EventHandler CurRowChanged
        {
            // Subscriptions are stored in the fCurRowChanged delegate field.
            add { fCurRowChanged += value; }
            remove { fCurRowChanged -= value; }
        }
        /// <summary>
        /// Occurs when the current row is about to be changed by the user.
        /// </summary>
        [Category("Selection"), Description("Occurs when the current row is about to be changed by the user.")]
        public event iGCurRowChangeRequestEventHandler CurRowChangeRequest
        {
            // Subscriptions are stored in the fCurRowChangeRequest delegate field.
            add { fCurRowChangeRequest += value; }
            remove { fCurRowChangeRequest -= value; }
        }
        /// <summary>
        /// Occurs when the selection is changed.
        /// </summary>
        [Category("Selection"), Description("Occurs when the selection is changed.")]
        public event System.EventHandler SelectionChanged
        {
            // Subscriptions are stored in the fSelectionChanged delegate field.
            add { fSelectionChanged += value; }
            remove { fSelectionChanged -= value; }
        }
        #endregion //Events

        #region Public Properties
        /// <summary>
        /// Determines whether to highlight the current cell in row mode.
        /// </summary>
        [
        DefaultValue(false),
        Category("Behavior"), Description("Determines whether to highlight the current cell in row mode.")
        ]
        public bool RowModeHasCurCell
        {
            get { return fRowModeHasCurCell; }

            set
            {
                // Assigning the same value returns early and causes no repaint.
                if (fRowModeHasCurCell == value)
                    return;

                fRowModeHasCurCell = value;

                // The setting only matters in row mode, so no repaint is done in cell mode.
                if (fRedraw && fRowMode)
                    Invalidate();
            }
        }

        /// <summary>
        /// Determines whether to select the invisible cells when selecting multiple cells 
        /// (using a combination with the Shift key or mouse pressed move).
        /// </summary>
        [
        DefaultValue(false),
        Category("Behavior"), Description("Determines whether to select the invisible cells when selecting multiple cells " +
            "(using a combination with the Shift key or mouse pressed move).")
        ]
        public bool SelectInvisibleCells
        {
            get { return fSelectInvisibleCells; }
            set { fSelectInvisibleCells = value; }
        }

        /// <summary>
        /// Contains the collection of all selected cells.
        /// </summary>
        [Browsable(false)]
        public iGSelectedCellsCollection SelectedCells
        {
            get
            {
                // The wrapper is created on the first read only, and later reads return the same
                // instance over fSelectedCells. AdjustSelectedCellsCollection runs just before
                // that first creation.
                if (fSelectedCellsPublicCollection == null)
                {
                    AdjustSelectedCellsCollection();
                    fSelectedCellsPublicCollection = new iGSelectedCellsCollection(this, fSelectedCells);
                }
                return fSelectedCellsPublicCollection;
            }
        }

        /// <summary>
        /// Contains the collection of all selected rows.
        /// </summary>
        [Browsable(false)]
        public iGSelectedRowsCollection SelectedRows
        {
            get
            {
                // Created once on the first read and reused afterwards, like SelectedCells, over
                // fSelectedRows.
                if (fSelectedRowsPublicCollection == null)
                {
                    AdjustSelectedRowsCollection();
                    fSelectedRowsPublicCollection = new iGSelectedRowsCollection(this, fSelectedRows);
                }
                return fSelectedRowsPublicCollection;
            }
        }

        /// <summary>
        /// Determines whether to display the focus rectangle.
        /// </summary>
        [
        DefaultValue(true),
        Category("Appearance"), Description("Determines whether to display the focus rectangle.")
        ]
        public bool FocusRect
        {
            get
            {
                return fFocusRect;
            }

            set
            {
                if (fFocusRect == value)
                    return;
                fFocusRect = value;
                
                // Only the current cell or row shows the focus rectangle, so only that area is
                // repainted.
                InvalidateCurrentCellOrRowIfNecessary();
            }
        }

        /// <summary>
        /// The first color of the focus rectangle.
        /// </summary>
        [
        Category("Appearance"), Description("The first color of the focus rectangle.")]
        public System.Drawing.Color FocusRectColor1
        {
            get { return fFocusRectColor1; }
            set 
            {
                if (value == fFocusRectColor1)
                    return;
                fFocusRectColor1 = value;

                InvalidateCurrentCellOrRowIfNecessary();
            }
        }

        /// <summary>
        /// The second color of the focus rectangle.
        /// </summary>
        [
        Category("Appearance"), Description("The second color of the focus rectangle.")]
        public System.Drawing.Color FocusRectColor2
        {
            get { return fFocusRectColor2; }
            set
            {
                if (value == fFocusRectColor2)
                    return;
                fFocusRectColor2 = value;
                
                InvalidateCurrentCellOrRowIfNecessary();
            }
        }

        /// <summary>
        /// The color of the text in the current cell.
        /// </summary>
        [
        Category("Appearance"), Description("The color of the text in the current cell."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color CurCellForeColor
        {
            get { return fCurCellForeColor; }
            set
            {
                if (fCurCellForeColor == value)
                    return;
                fCurCellForeColor = value;

                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The background color of the current cell.
        /// </summary>
        [
        Category("Appearance"), Description("The background color of the current cell."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color CurCellBackColor
        {
            get { return fCurCellBackColor; }
            set
            {
                if (value == fCurCellBackColor)
                    return;
                fCurCellBackColor = value;

                if (fRedraw)
                    InvalidateCurrentCellOrRowIfNecessary();
            }
        }

        /// <summary>
        /// The background color of the selected cells when the grid has focus.
        /// </summary>
        [
        Category("Appearance"), Description("The background color of the selected cells when the grid has focus.")]
        public System.Drawing.Color SelCellsBackColor
        {
            get { return fSelCellsBackColor; }
            set 
            {
                if (value == fSelCellsBackColor)
                    return;
                fSelCellsBackColor = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The color of the text in the selected cells when the grid has focus.
        /// </summary>
        [
        Category("Appearance"), Description("The color of the text in the selected cells when the grid has focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelCellsForeColor
        {
            get { return fSelCellsForeColor; }
            set 
            {
                if (value == fSelCellsForeColor)
                    return;
                fSelCellsForeColor = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The color of the text in the selected cells when the grid does not have focus.
        /// </summary>
        [
        Category("Appearance"), Description("The color of the text in the selected cells when the grid does not have focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelCellsForeColorNoFocus
        {
            get { return fSelCellsForeColorNoFocus; }
            set 
            {
                if (value == fSelCellsForeColorNoFocus)
                    return;
                fSelCellsForeColorNoFocus = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The background color of the selected cells when the grid does not have focus.
        /// </summary>
        [
        Category("Appearance"), Description("The background color of the selected cells when the grid does not have focus.")]
        public System.Drawing.Color SelCellsBackColorNoFocus
        {
            get { return fSelCellsBackColorNoFocus; }
            set 
            {
                if (value == fSelCellsBackColorNoFocus)
                    return;
                fSelCellsBackColorNoFocus = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The background color of the selected rows when the grid has focus.
        /// </summary>
        [
        Category("Appearance"), Description("The background color of the selected rows when the grid has focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelRowsBackColor
        {
            get { return fSelRowsBackColor; }
            set 
            {
                if (value == fSelRowsBackColor)
                    return;
                fSelRowsBackColor = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The color of the text in the selected rows when the grid has focus.
        /// </summary>
        [
        Category("Appearance"), Description("The color of the text in the selected rows when the grid has focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelRowsForeColor
        {
            get { return fSelRowsForeColor; }
            set 
            {
                if (value == fSelRowsForeColor)
                    return;
                fSelRowsForeColor = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The color of the text in the selected rows when the grid does not have focus.
        /// </summary>
        [
        Category("Appearance"), Description("The color of the text in the selected rows when the grid does not have focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelRowsForeColorNoFocus
        {
            get { return fSelRowsForeColorNoFocus; }
            set 
            {
                if (value == fSelRowsForeColorNoFocus)
                    return;
                fSelRowsForeColorNoFocus = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The background color of the selected rows when the grid does not have focus.
        /// </summary>
        [
        Category("Appearance"), Description("The background color of the selected rows when the grid does not have focus."),
        TypeConverter("EvteRio.Windows.iGridLib.Design.iGColorEmptyAsNotSetConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
        public System.Drawing.Color SelRowsBackColorNoFocus
        {
            get { return fSelRowsBackColorNoFocus; }
            set 
            {
                if (value == fSelRowsBackColorNoFocus)
                    return;
                fSelRowsBackColorNoFocus = value;
                
                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// Returns the first colHdr that has the DrawState bit HOT or null.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public iGColHdr CurColHdr
        {
            get
            {
                // A new wrapper is returned on every read, so two reads are not the same object.
                // Compare them by their indices.
                if (fColHdrDrawnHot.IsEmpty)
                    return null;
                return new iGColHdr(this, fColHdrDrawnHot.RowIndex, fColHdrDrawnHot.ColIndex);
            }
        }

        /// <summary>
        /// There can be at most one current cell in any moment. 
        /// Returns the current cell or null if it does not exist.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public iGCell CurCell
        {
            get 
            {
                // Returns a new wrapper on every read and null when there is no current cell.
                if ( fCurCell.IsEmpty)
                    return null;
                return new iGCell(this, fCurCell.RowIndex, fCurCell.ColIndex);
            }

            set
            {
                // Setting null passes -1, -1, which clears the current cell.
                if ( value == null)
                    SetCurCell(-1, -1);
                else
                    SetCurCell(value.RowIndex, value.ColIndex);
            }
        }

        /// <summary>
        /// Returns the current row or null if it does not exist.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public iGRow CurRow
        {
            get 
            {
                // The current row is the row of the current cell, so it is null exactly when
                // CurCell is null.
                if (fCurCell.IsEmpty)
                    return null;
                return new iGRow(this, fCurCell.RowIndex);
            }

            set
            {
                // Setting null passes -1, which clears the current row.
                if ( value == null)
                    SetCurRow(-1);
                else
                    SetCurRow(value.Index);
            }
        }

        /// <summary>
        /// Determines whether to select by row or by cell.
        /// </summary>
        [ 
        DefaultValue(false),
        Category("Behavior"), Description("Determines whether to select by row or by cell.")
        ]
        public bool RowMode
        {
            get { return fRowMode; }
            set 
            {
                if (value == fRowMode)
                    return;
                fRowMode = value;

                // The selection is made to fit the new mode before the repaint, so the repaint
                // shows the adjusted selection.
                AdjustSelectionOnModeChanged();

                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// The method in which cells are selected in the grid. 
        /// </summary>
        [
        DefaultValue(iGSelectionMode.One),
        Category("Behavior"), Description("The method in which cells are selected in the grid.")
        ]
        public iGSelectionMode SelectionMode
        {
            get { return fSelectionMode; }
            set 
            {
                if (fSelectionMode == value)
                    return;

                fSelectionMode = value;

                // Changing the mode can drop selected items that the new mode does not allow, so
                // this runs before the repaint.
                AdjustSelectionOnModeChanged();

                if (fRedraw)
                    Invalidate();
            }
        }

        /// <summary>
        /// Determines whether the selected cells should be highlighted.
        /// </summary>
        [
        DefaultValue(true),
        Category("Appearance"), Description("Determines whether the selected cells should be highlighted.")
        ]
        public bool HighlightSelCells
        {
            get { return fHighlightSelCells; }
            set 
            {
                if (value == fHighlightSelCells)
                    return;
                fHighlightSelCells = value;

                // Only selected cells change appearance, so only they are repainted.
                if (fRedraw)
                    InvalidateSelected();
            }
        }

        /// <summary>
        /// Determines whether the images and controls in the selected cells should be highlighted.
        /// </summary>
        [
        DefaultValue(iGHighlightSelCellItems.None),
        Category("Appearance"), Description("Determines whether the images and controls in the selected cells " +
                "should be highlighted.")
        ]
        public iGHighlightSelCellItems HighlightSelCellItems
        {
            get { return fHighlightSelCellItems; }
            set 
            {
                if (value == fHighlightSelCellItems)
                    return;
                fHighlightSelCellItems = value;

                if (fRedraw)
                    InvalidateSelected();
            }
        }

        /// <summary>
        /// Determines whether and how rows can be selected in cell mode.
        /// </summary>
        [
        DefaultValue(iGRowSelectionInCellModeTypes.None),
        Category("Behavior"), Description("Determines whether and how rows can be selected in cell mode.")
        ]
        public iGRowSelectionInCellModeTypes RowSelectionInCellMode
        {
            get { return fRowSelectionInCellMode; }
            set 
            {
                if (value == fRowSelectionInCellMode)
                    return;
                fRowSelectionInCellMode = value;

                // Changing how rows are selected in cell mode can change which items stay
                // selected, so the selection is adjusted before repainting.
                AdjustSelectionOnModeChanged();

                if (fRedraw)
                    Invalidate();
            }
        }
        #endregion //Public Properties

        #region Public Methods
        /// <summary>
        /// Raises the <see cref="System.Windows.Forms.Control.PaintBackground">PaintBackground</see> event.
        /// </summary>
        /// <param name="pevent">A <see cref="System.Windows.Forms.PaintEventArgs">PaintEventArgs</see> that contains the event data.</param>
        /// <remarks>
        /// This is an internal method that is not expected to be called directly from the user's code.
        /// </remarks> 
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // The custom background is never drawn in the designer; the standard background is
            // painted there instead.
            if (DrawCustomBackground && !this.DesignMode)
            {
                DoCustomDrawBackground(pevent.Graphics, pevent.ClipRectangle);
            }
            else
            {
                base.OnPaintBackground(pevent);
            }
        }

        /// <summary>
        /// Builds attributes that multiply each pixel's alpha by transparency and leave colour
        /// unchanged. For example, 0.5 halves opacity, 1 leaves the image as it is, and 0 makes it
        /// invisible. The returned ImageAttributes is disposable and belongs to the caller.
        /// </summary>
        private ImageAttributes GetImageAttributes(float transparency)
        {
            float[][] colorMatrixElements = 
	            {
                    new float[]{1,  0,  0,  0, 0},
                    new float[]{0,  1,  0,  0, 0},
                    new float[]{0,  0,  1,  0, 0},
                    new float[]{0,  0,  0,   transparency, 0},
                    new float[]{0,  0,  0,  0, 1}
                };

            ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
            ImageAttributes imgAttr = new ImageAttributes();
            imgAttr.SetColorMatrix(colorMatrix);

            return imgAttr;
        }

        /// <summary>
        /// Raises the <see cref="System.Windows.Forms.Control.Paint">Paint</see> event.
        /// </summary>
        /// <param name="e">A <see cref="System.Windows.Forms.PaintEventArgs">PaintEventArgs</see> that contains the event data.</param>
        /// <remarks>
        /// This is an internal method that is not expected to be called directly from the user's code.
        /// </remarks> 
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the cells and row headers first, then the header, border, scroll bars and
            // auto-scroll image on top of them. When fRedraw is false, the cells are skipped but
            // the frame parts are still painted.
            Rectangle wholeArea = this.ClientRectangle;
            int borderSize = GetBorderSize();

            int x;
            int y;
            int width;
            int height;
            x = wholeArea.X + borderSize;
            y = wholeArea.Y + borderSize;
            width = wholeArea.Width - 2 * borderSize;
            height = wholeArea.Height - 2 * borderSize;

            bool isRightToLeft = RightToLeft == RightToLeft.Yes;

            if (fRedraw)
            {
                // Cells start below the header and group box area. Y and height are restored
                // afterwards so that DrawHeader receives the whole inner area.
                int headerWithGroupBoxHeight = GetHeaderWithGroupBoxAreaHeight();
                y += headerWithGroupBoxHeight;
                height -= headerWithGroupBoxHeight;

                DrawCellsAndRowHdrs(e.Graphics, x, y, width, height,
                    e.ClipRectangle, isRightToLeft);

                //if the control is there only for a design, 
                //and no collections are specify (in order to control size, ...)
                if (this.DesignMode && fRowCount == 0)
                {
                    RectangleF fbounds = GetCellsAreaBounds();
                    fbounds.Inflate(-3, -3);
                    e.Graphics.DrawString(this.Name, this.Font, SystemBrushes.WindowText, fbounds);
                }

                y -= headerWithGroupBoxHeight;
                height += headerWithGroupBoxHeight;
            }

            DrawHeader(e.Graphics, x, y, width, height,
                e.ClipRectangle, isRightToLeft);

            DrawBorder( e.Graphics, wholeArea.X, wholeArea.Y, wholeArea.Width, wholeArea.Height );
            DrawScrollBars(e.Graphics);
            if (IsAutoScroll() && fCursor != null)
                DrawAutoScrollBitmap(e.Graphics);

            bool isInDesignMode = DesignMode;
            if (isInDesignMode)
            {
                // This flag is set on every design-time paint.
                fUnregisteredStringWasDrawn = true;

                StringFormat strFormat = new StringFormat();
                strFormat.Alignment = StringAlignment.Far;
                strFormat.LineAlignment = StringAlignment.Far;

                // The font is disposed after drawing. The StringFormat is not in a using block.
                using (Font fnt = new Font("Tahoma", 7))
                {
                    string str = string.Format("pelvoRia iGrid.NET {0}", typeof(iGrid).Assembly.GetName().Version);
                    e.Graphics.DrawString(
                        str, fnt,
                        SystemBrushes.ControlDark,
                        (RectangleF)GetCellsAreaBounds(),
                        strFormat);
                }
            }

            // Calling the base last raises the Paint event after the grid has drawn itself, so
            // handlers draw on top of it.
            base.OnPaint(e);
        }

        /// <summary>
        /// DrawReversibleLine inverts pixels in screen coordinates, so drawing the same line a
        /// second time erases it. X is in client coordinates and is converted to screen coordinates
        /// here. Positions outside the cells and row header area are ignored, for both the draw and
        /// the erase.
        /// </summary>
        private void DrawVResizeLine(int x)
        {
            Rectangle wholeArea = GetCellsAndRowHdrAreaBounds(true);
            if (x < wholeArea.Left || x >= wholeArea.Right)
                return;

            ControlPaint.DrawReversibleLine(
                PointToScreen(new Point(x, wholeArea.Top)), PointToScreen(new Point(x, wholeArea.Bottom)),
                Color.Black);
        }

        /// <summary>
        /// Horizontal counterpart of DrawVResizeLine. The same reversible drawing means each line
        /// must be drawn twice at the same y to remove it.
        /// </summary>
        private void DrawHResizeLine(int y)
        {
            Rectangle wholeArea = GetCellsAndRowHdrAreaBounds(true);
            if (y < wholeArea.Top || y >= wholeArea.Bottom)
                return;

            ControlPaint.DrawReversibleLine(
                PointToScreen(new Point(wholeArea.Left, y)), PointToScreen(new Point(wholeArea.Right, y)),
                Color.Black);
        }
        #endregion Public Methods

        #region Printing Helpers
        /// <summary>
        /// Converts a font given in a physical unit (Point, Inch, Document, Millimeter) to pixels
        /// at fDisplayVerticalResolution. For example, 12 pt at 96 gives 12 * 96 / 72 = 16 pixels.
        /// Fonts in any other unit are returned as the same instance, not a copy. The caller must
        /// therefore not dispose the result as if it were always new.
        /// </summary>
        private Font AdjustFontForPrinting(Font font)
        {
            // A null font is rejected before its Unit is read.
            if (font == null)
                throw(new ArgumentNullException());
            switch (font.Unit)
            {
                case GraphicsUnit.Point:
                case GraphicsUnit.Inch:
                case GraphicsUnit.Document:
                case GraphicsUnit.Millimeter:
                    // SizeInPoints already accounts for the font's own unit, so one formula covers
                    // all four physical units.
                    float newSize = font.SizeInPoints * fDisplayVerticalResolution / 72;
                    return new Font(font.Name, newSize, font.Style, GraphicsUnit.Pixel, font.GdiCharSet, font.GdiVerticalFont);

                default:
                    return font;
            }
        }

        /// <summary>
        /// Returns true only for the actions listed here; every other action gets no icon.
        /// </summary>
        private bool DrawActionIconSupported(iGActions action)
        {
            switch (action)
            {
                case iGActions.GoNextPage:
                case iGActions.GoPrevPage:
                case iGActions.GoFirstRow:
                case iGActions.GoFirstCol:
                case iGActions.GoLastRow:
                case iGActions.GoLastCol:
                case iGActions.SelectAllCells:
                case iGActions.DeselectAllCells:
                case iGActions.SelectAllRows:
                case iGActions.DeselectAllRows:
                case iGActions.ExpandAll:
                case iGActions.CollapseAll:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Draws the icon for SelectAllCells or DeselectAllCells, centred in bounds. The usable
        /// size is the smaller side minus 8 pixels, and nothing is drawn when that leaves zero or
        /// less. Below 7 pixels a single square is drawn. From 7 up, the icon is a 2x2 block of
        /// squares with a 1-pixel gap between them. Only SelectAllCells fills the squares;
        /// DeselectAllCells draws outlines only. For example, bounds of 20x16 give 16 - 8 = 8, and
        /// the icon is four 3x3 squares spanning 7 pixels.
        /// </summary>
        private void DrawSelectDeselectAllCells(
            Graphics g, Rectangle bounds, iGActions action, Color color, bool enabled)
        {
            int x0;
            int y0;
            int size = Math.Min(bounds.Width, bounds.Height);
            size -= 8;
            if (size <= 0)
                return;
            using (Pen pen = new Pen(color))
            {
                // Disabled icons are filled with the light control colour instead of the highlight
                // colour. The brush is created even for DeselectAllCells, which never uses it.
                using (Brush brush = enabled ? new SolidBrush(SystemColors.Highlight) : new SolidBrush(SystemColors.ControlLight))
                {
                    // For sizes 1 to 6 there is no room for four squares, so one square of the
                    // full size is drawn instead.
                    if (size < 7)
                    {
                        x0 = bounds.X + (bounds.Width - size) / 2;
                        y0 = bounds.Y + (bounds.Height - size) / 2;
                        g.DrawRectangle(pen, x0, y0, size - 1, size - 1);
                        // A square needs at least 3 pixels to have any interior left inside its
                        // 1-pixel outline, so smaller squares are never filled.
                        if (size > 2 && action == iGActions.SelectAllCells)
                            g.FillRectangle(brush, x0 + 1, y0 + 1, size - 2, size - 2);

                        return;
                    }
                    // Rounds the size down to 5 plus an even number, so the two squares and the
                    // gap between them fit exactly. For example, 8 becomes 5 + 2 * 1 = 7 and 10
                    // becomes 9.
                    size = 5 + 2 * ((size - 5) / 2);
                    x0 = bounds.X + (bounds.Width - size) / 2;
                    y0 = bounds.Y + (bounds.Height - size) / 2;
                    // Side of each square. For example, a size of 7 gives (7 - 5) / 2 + 2 = 3, so
                    // the second square starts at x0 + 4 and ends at x0 + 6.
                    int step = (size - 5) / 2 + 2;

                    if (step <= 0)
                        return;

                    g.DrawRectangle(pen, x0, y0, step - 1, step - 1);
                    if (step > 2 && action == iGActions.SelectAllCells)
                        g.FillRectangle(brush, x0 + 1, y0 + 1, step - 2, step - 2);
                    g.DrawRectangle(pen, x0 + step + 1, y0, step - 1, step - 1);
                    if (step > 2 && action == iGActions.SelectAllCells)
                        g.FillRectangle(brush, x0 + step + 2, y0 + 1, step - 2, step - 2);
                    g.DrawRectangle(pen, x0, y0 + step + 1, step - 1, step - 1);
                    if (step > 2 && action == iGActions.SelectAllCells)
                        g.FillRectangle(brush, x0 + 1, y0 + step + 2, step - 2, step - 2);
                    g.DrawRectangle(pen, x0 + step + 1, y0 + step + 1, step - 1, step - 1);
                    if (step > 2 && action == iGActions.SelectAllCells)
                        g.FillRectangle(brush, x0 + step + 2, y0 + step + 2, step - 2, step - 2);
                }
            }
        }
        #endregion
    }
    #endregion
}
