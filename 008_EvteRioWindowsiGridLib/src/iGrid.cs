/*
 * Implements the core of the grid control: its default row, column and group-row settings, the
 * state fields that the drawing, selection and layout code reads, and the start-up wiring of
 * scroll bars, row header, data, paint styles and the tooltip. BeginUpdate and EndUpdate keep a
 * nesting counter that switches redrawing off and on, and the designer's BeginInit and EndInit use
 * the same counter. System preference, size, font, colour, parent and right-to-left changes
 * refresh paint styles, auto-resize columns and re-lay out the scroll bars, with fRedraw deciding
 * whether a full adjustment and invalidation happen. The fSpecifiedColors flags decide which
 * colours follow inherited values and which stay as set. WndProc reports scroll bars and the size
 * box in hit tests, and the tooltip code builds text for clipped cells and headers, which request
 * events can then override.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Media;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteRio.Windows.iGridLib
{
	/// <summary>
	/// Represents the iGrid grid control. Allows you to display and edit tabular data.
	/// </summary>
	public partial class iGrid : Control, ISupportInitialize
	{

		/// <summary>
		/// The default parameters of the rows.
		/// </summary>
		[Localizable(true), Description("The default parameters of the rows."), Category("Default Settings"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), TypeConverter("EvteRio.Windows.iGridLib.Design.iGDesignTimeDefaultRowPatternConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
		public iGRowPattern DefaultRow
		{
			// In design mode the first get replaces the stored pattern with a design-time pattern
			// bound to this grid; later gets pass the type check and return that same instance. At
			// run time the stored pattern is returned unchanged.
			get
			{
				if (DesignMode && !(fDefaultRow is iGDesignTimeDefaultRowPattern))
				{
					fDefaultRow = new iGDesignTimeDefaultRowPattern(this);
				}
				return fDefaultRow;
			}
			set
			{
				// Null is rejected, so any value assigned here is a real pattern object.
				if (value == null)
				{
					throw new ArgumentNullException();
				}
				fDefaultRow = value;
			}
		}

		/// <summary>
		/// The default parameters of the columns.
		/// </summary>
		[Localizable(true), Description("The default parameters of the columns."), Category("Default Settings"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), TypeConverter("EvteRio.Windows.iGridLib.Design.iGDesignTimeDefaultColPatternConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
		public iGColPattern DefaultCol
		{
			get
			{
				// Same rule as DefaultRow: design mode swaps in a design-time column pattern once,
				// and run time returns the stored one.
				if (DesignMode && !(fDefaultCol is iGDesignTimeDefaultColPattern))
				{
					fDefaultCol = new iGDesignTimeDefaultColPattern(this);
				}
				return fDefaultCol;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException();
				}
				fDefaultCol = value;
			}
		}

		/// <summary>
		/// A collection of all cells in the control.
		/// </summary>
		[Browsable(false)]
		public iGCellCollection Cells
		{
			get
			{
				// Exposes the grid's single cell collection object; there is no setter, so callers
				// cannot replace it.
				return (fCellCollection);
			}
		}

		/// <summary>
		/// The parameters of the row text column. The cells of this column are displayed in the group rows and under the normal cells in the normal rows.
		/// </summary>
		[Localizable(true), Category("Data"), Description("The parameters of the row text column. The cells of this column are displayed in the group rows and under the normal cells in the normal rows."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), TypeConverter("EvteRio.Windows.iGridLib.Design.iGRowTextColObjectConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
		public iGCol RowTextCol
		{
			get
			{
				// Read-only; the Content serialization attribute makes the designer write out this
				// object's properties rather than assign a new column.
				return (fRowTextColObject);
			}
		}

		#region Default automatic group rows.

		/// <summary>
		/// Starting values for automatically created group rows: height 17, expanded, tree button
		/// visible. EndInit can overwrite the height when the default row height is set
		/// automatically.
		/// </summary>
		private int fDefaultAutoGroupRowHeight = 17;
		private bool fDefaultAutoGroupRowExpanded = true;
		private iGTreeButtonState fDefaultAutoGroupRowTreeButton = iGTreeButtonState.Visible;

		internal bool fCreateRowCellStyleDynamically = true;

		/// <summary>
		/// The default parameters of the automatically created group rows.
		/// </summary>
		[Localizable(true), Category("Default Settings"), Description("The default parameters of the automatically created group rows."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), TypeConverter("EvteRio.Windows.iGridLib.Design.iGExpandableTypeConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
		public iGDefaultAutoGroupRow DefaultAutoGroupRow
		{
			get
			{
				// Created lazily on first access and reused afterwards, so every caller sees the
				// same settings object.
				if (fDefaultAutoGroupRow == null)
				{
					fDefaultAutoGroupRow = new iGDefaultAutoGroupRow(this);
				}
				return fDefaultAutoGroupRow;
			}
		}

		/// <summary>
		/// These internal accessors store values without any range checks.
		/// </summary>
		internal int DefaultAutoGroupRowHeight
		{
			get
			{
				return fDefaultAutoGroupRowHeight;
			}
			set
			{
				fDefaultAutoGroupRowHeight = value;
			}
		}

		internal bool DefaultAutoGroupRowExpanded
		{
			get
			{
				return fDefaultAutoGroupRowExpanded;
			}
			set
			{
				fDefaultAutoGroupRowExpanded = value;
			}
		}

		internal iGTreeButtonState DefaultAutoGroupRowTreeButton
		{
			get
			{
				return fDefaultAutoGroupRowTreeButton;
			}
			set
			{
				fDefaultAutoGroupRowTreeButton = value;
			}
		}

		/// <summary>
		/// Determines the array of styles used for the automatically created group rows.
		/// </summary>
		[Category("Appearance"), Description("Determines the array of styles used for the automatically created group rows."), Editor("EvteRio.Windows.iGridLib.Design.iGCellStyleArrayEditor, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0", typeof(UITypeEditor)), TypeConverter("EvteRio.Windows.iGridLib.Design.iGCellStyleArrayConverter, EvteRio.Windows.iGridLib.iGrid.Design.v4.5, Version=4.5.0.0")]
		public iGCellStyle[] GroupRowLevelStyles
		{
			get
			{
				return fAutoGroupRowLevelStyles;
			}
			set
			{
				// Null and zero-length arrays are both rejected, so at least one level style is
				// always available once set.
				if (value == null)
				{
					throw new ArgumentNullException();
				}
				if (value.Length < 1)
				{
					throw new ArgumentException();
				}
				fAutoGroupRowLevelStyles = value;
				// While redrawing is suspended, no invalidation happens here.
				if (fRedraw)
				{
					Invalidate();
				}
			}
		}

		#endregion Default automatic group rows.

		#region Keys.

		/// <summary>
		/// Determines whether to check the uniqueness of the row and column keys
		/// </summary>
		[Category("Behavior"), Description("Determines whether to check the uniqueness of the row and column keys"), DefaultValue(false)]
		public bool UniqueKeys
		{
			get
			{
				// The getter reads only the column key manager; the setter updates both managers,
				// so they report the same flag as long as it is changed through this property.
				return fColKeys.GetCheckUnique();
			}
			set
			{
				// Each manager receives the flag together with the current column or row count.
				fColKeys.SetCheckUnique(value, fColCount);
				fRowKeys.SetCheckUnique(value, fRowCount);
			}
		}

		#endregion Keys.

		#region Structure.

		/// <summary>
		/// Occurs just after a set of columns has changed their visible order.
		/// </summary>
		[Category("Columns"), Description("Occurs just after a set of columns has changed their visible order.")]
		public event iGColOrderChangedEventHandler ColOrderChanged;

		/// <summary>
		/// The page, column data and column map arrays start with five slots; the row map starts
		/// with 100 entries.
		/// </summary>
		internal iGPage[] fPages = new iGPage[5];
		internal iGColData[] fColDatas = new iGColData[5];
		internal int[] fColsMap = new int[5];
		internal int fPageCapacity = 100;
		private bool fDefaultRowHeightAutoSet = true;
		/// <summary>
		/// Both key managers start with uniqueness checking off, matching the false default of
		/// UniqueKeys.
		/// </summary>
		internal iGKeysManager fColKeys = new iGKeysManager(false), fRowKeys = new iGKeysManager(false);

		internal iGRowNavigator[] fRowsMap = new iGRowNavigator[100];
		internal Stack fDeletedRows = new Stack();

		#endregion Structure.

		#region Combo.

		private int cComboIndent = 1;

		#endregion Combo.

		#region Behavior

		private iGPressedMouseMoveMode fPressedMouseMoveMode = iGPressedMouseMoveMode.Selection;

		#endregion Behavior

		#region Appearance.

		/// <summary>
		/// Cell and scroll bar colours start out flagged as specified, while header colours do not.
		/// As a result, ForeColor and parent colour changes leave the cell paint style alone until
		/// a Set...Direct call with Color.Empty clears the matching flag.
		/// </summary>
		internal iGSpecifiedColors fSpecifiedColors = iGSpecifiedColors.ScrollBackColor | iGSpecifiedColors.ScrollForeColor | iGSpecifiedColors.CellsBackColor | iGSpecifiedColors.CellsForeColor;

		#region Default Colors

		private iGBorderStyle fBorderStyle = iGBorderStyle.System;
		private int fBorderWidth = 1;
		private Color fBorderColor = cDefaultBorderColor;
		private Color fForeColorDisabled = cDefaultForeColorDisabled;
		private Color fBackColorEvenRows = cDefaultBackColorEvenRows;
		private Color fBackColorOddRows = cDefaultBackColorOddRows;

		#endregion Default Colors

		#region Scroll Bars

		/// <summary>
		/// Determines whether to redraw the control.
		/// </summary>
		internal bool fRedraw = true;
		/// <summary>
		/// Determines whether to resize the column immediately with the mouse hovering or only after the left key release.
		/// </summary>
		private bool fImmediateColResizing = true;

		private bool fShowControlsInAllCells = true;

		private int fRowTextStartColNear = 1;

		#endregion Scroll Bars

		#region Grid Lines

		/// <summary>
		/// Each line style field receives its own Clone() result instead of referencing the shared
		/// default directly.
		/// </summary>
		private iGPenStyle fHeaderVGridLinesStyle = iGHeader.cDefaultGridLinesStyle.Clone();
		private iGPenStyle fHeaderHGridLinesStyle = iGHeader.cDefaultGridLinesStyle.Clone();

		internal iGPenStyle fVGridLinesStyle = iGGridLines.cDefaultGridLineStyle.Clone();
		internal iGPenStyle fHGridLinesStyle = iGGridLines.cDefaultGridLineStyle.Clone();

		internal iGPenStyle fFrRowsSeparatingLineStyle = iGGridLines.cDefaultFrRowsSeparatingLineStyle.Clone();
		internal iGPenStyle fFrColsSeparatingLineStyle = iGGridLines.cDefaultFrColsSeparatingLineStyle.Clone();

		internal iGPenStyle fGroupRowsGridLinesStyle = iGGridLines.cDefaultGroupRows.Clone();

		internal iGPenStyle fVLastColGridLineStyle = iGGridLines.cDefaultGridLineStyle.Clone();
		internal iGPenStyle fHLastRowGridLineStyle = iGGridLines.cDefaultGridLineStyle.Clone();
		internal iGPenStyle fVExtendedGridLineStyle = iGGridLines.cDefaultGridLineStyle.Clone();
		internal iGPenStyle fHExtendedGridLineStyle = iGGridLines.cDefaultGridLineStyle.Clone();

		internal iGGridLinesMode fGridLinesMode = iGGridLinesMode.Both;
		#endregion Grid Lines

		#region Scroll Bars

		private bool fVScrollBarVisible = true;

		private int fLastVisibleRowIndex = -1;

		private bool fHScrollBarVisible = true;

		private int fLastVisibleColIndex = -1;

		/// <summary>
		/// The frozen column count is read by ClipFrozenArea and IsCellInClientScrollableArea to
		/// decide which columns are clipped against the frozen region.
		/// </summary>
		private int fFrozenColCount = 1;

		internal double fScrollBarOpacity = 1d;

		#endregion Scroll Bars

		#region Header

		internal Color fHeaderForeColor = Color.Empty;

		#region General

		private bool fHeaderVisible = true;

		/// <summary>
		/// How many rows the header at the top has.
		/// </summary>
		internal int fHeaderRowCount = 1;

		#endregion General

		#region Appearance

		private bool fHeaderDrawSystem = true;

		#region Text HotTrack

		internal iGHdrHotTrackFlags fHotTrackFlags = iGHdrHotTrackFlags.Text;

		internal Color fHotTrackForeColor = iGHeader.cDefaultHotTrackForeColor;

		#endregion Text HotTrack

		#region Icon HotTrack

		internal int fHotTrackIconDegree = -5;

		#endregion Icon HotTrack

		#region Grid Lines

		internal iGPenStyle fHeaderSeparatingLine = iGHeader.cDefaultSeparatingLine;

		#endregion Grid Lines

		#region XPStyles HotTrack

		internal bool fHeaderHotTracking = true;

		internal iGHdrHotTrackFlags fHotTrackFlagsXPStyles = iGHdrHotTrackFlags.Background;

		#endregion XPStyles HotTrack

		internal bool fHeaderAllowPress = true;

		#endregion Appearance

		internal Color fGroupBoxHintForeColor = iGGroupBox.cDefaultHintForeColor;

		internal Color fGroupBoxHintBackColor = iGGroupBox.cDefaultHintBackColor;

		internal Color fGroupBoxBackColor = iGGroupBox.cDefaultBackColor;

		internal Color fGroupBoxColHdrBorderColor = iGGroupBox.cDefaultColHdrBorderColor;

		#region Auto Height

		/// <summary>
		/// OnFontChanged relies on the OnContentsChange flag when the header has no font of its
		/// own.
		/// </summary>
		internal iGHdrAutoHeightFlags fHeaderAutoHeightFlags = iGHdrAutoHeightFlags.OnAddCol | iGHdrAutoHeightFlags.OnContentsChange | iGHdrAutoHeightFlags.OnThemeChange;

		#endregion Auto Height

		#endregion Header

		#region Cells

		#region Common

		private bool fPrefixGroupValues = true;

		private iGAutoWidthColMode fAutoWidthColMode = iGAutoWidthColMode.HeaderAndCells;
		private iGAutoHeightRowMode fAutoHeightRowMode = iGAutoHeightRowMode.RowHdrAndCells;

		#endregion Common

		#region Tree

		/// <summary>
		/// -1 stands for "no tree column"; ClearTreeColIndex restores it, and IsTreeColSpecified
		/// treats it as unspecified.
		/// </summary>
		private int fTreeColIndex = -1;

		#endregion Tree

		#endregion Cells

		#endregion Appearance.

		#region Hot Tracking

		private bool fHotTracking = true;

		#endregion Hot Tracking.

		#region In-place Editing.

		/// <summary>
		/// On-place editing and dropdown stuff ************************************************************************
		/// </summary>
		private iGCellNavigator fEditCell = iGCellNavigator.Empty;

		private iGColHdrNavigator fColHdrDrawnHot = iGColHdrNavigator.Empty;

		private bool fHideDropDownOnDeactivate = true;

		#endregion In-place Editing.

		#region Selecting

		internal iGCellNavigator fCurCell = iGCellNavigator.Empty;

		internal int fCurCellNotGroupedColIndex = -1;

		private iGSelectionMode fSelectionMode = iGSelectionMode.One;

		internal iGCellNavigator fBeginSelectWithShiftCell = iGCellNavigator.Empty;

		private bool fFocusRect = true;
		private Color fFocusRectColor1 = cDefaultFocusRectColor1;
		private Color fFocusRectColor2 = cDefaultFocusRectColor2;

		private Color fSelCellsBackColor = cDefaultSelCellsBackColor;
		private Color fSelCellsForeColor = cDefaultSelCellsForeColor;
		private Color fSelCellsBackColorNoFocus = cDefaultSelCellsBackColorNoFocus;
		private Color fSelCellsForeColorNoFocus = cDefaultSelCellsForeColorNoFocus;

		private Color fSelRowsBackColor = cDefaultSelRowsBackColor;
		private Color fSelRowsForeColor = cDefaultSelRowsForeColor;
		private Color fSelRowsBackColorNoFocus = cDefaultSelRowsBackColorNoFocus;
		private Color fSelRowsForeColorNoFocus = cDefaultSelRowsForeColorNoFocus;

		private Color fCurCellBackColor = cDefaultCurCellBackColor;
		private Color fCurCellForeColor = cDefaultCurCellForeColor;

		private bool fHighlightSelCells = true;

		/// <summary>
		/// -1 means no row is recorded yet.
		/// </summary>
		private int fLastSelectedInCellModeRowIndex = -1;

		#endregion Selecting

		#region Tree

		private float fDisplayVerticalResolution = 96;

		private bool fColorizeRowLevelIndent = true;
		private int fLevelIndent = 19;

		private bool fTreeLinesShowRootLines = true;

		#endregion Tree

		#region Mouse

		internal iGMouseEventsData fMouseData = iGMouseEventsData.Empty;

		#endregion Mouse

		#region Grid-specific stuff

		private int fStartDragCellDelta = 4;

		/// <summary>
		/// Determines whether to resize the row immediately with the mouse hovering or only after the left key release.
		/// </summary>
		internal bool fImmediateRowResizing = true;

		private iGRowResizeMode fRowResizeMode = iGRowResizeMode.RowHdr;

		#endregion Grid-specific stuff

		#region Events

		private bool fProcessTab = true;
		private bool fProcessEnter = true;

		#endregion Events

		#region Constructor.

		/// <summary>
		/// Constructor.
		/// </summary>
		public iGrid()
		{
			// All setup is delegated to Initialize.
			Initialize();
		}

		private void Initialize()
		{
			// Scroll bars, row header and data are created first, because the colour and setting
			// handlers below use fHScrollBar, fVScrollBar and fRowHeader.
			InitializeScrollBars();
			InitializeRowHeader();
			InitializeData();

			fUIStrings = new iGUIStrings(this);
			fLayout = new iGLayout(this);

			// To decrease flicker during resizing
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.DoubleBuffer, true);

			// Assigning ForeColor can raise OnForeColorChanged. That handler returns early here
			// because CellsForeColor is among the initial specified flags, which matters because
			// the cell paint style is only created below.
			BackColor = cDefaultBackColor;
			ForeColor = cDefaultForeColor;

			fHeaderControlPaintStyle = new iGControlPaintStyle(true);
			fCellControlPaintStyle = new iGControlPaintStyle(true);

			// This subscribes to a static event. Dispose removes the handler so the static event
			// no longer references this control.
			SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

			fGridToolTip = new ToolTip();

			// Runs last, after the rest of the control has been set up.
			SetPasswordCharEffective();
		}

		#endregion Constructor.

		#region InitializeLayout

		/// <summary>
		/// Begins updating the control.
		/// </summary>
		/// <remarks>
		/// Use the <b>BeginUpdate</b> method of iGrid to prevent updating the control while you are modyfing significant parts of it. 
		/// When you finish, call the <b>EndUpdate</b> method to display your changes.
		/// </remarks>
		public void BeginUpdate()
		{
			// Only the outermost BeginUpdate turns redrawing off. For example, Begin, Begin, End
			// leaves the counter at 1 with redrawing still off; the second End brings it to 0 and
			// turns redrawing back on.
			if (fRedrawCounter == 0)
			{
				RedrawInternal = false;
			}
			fRedrawCounter++;
		}

		/// <summary>
		/// Resumes updating the control.
		/// </summary>
		/// <remarks>
		/// Use the <b>EndUpdate</b> method to resume drawing the control after a call to the <see cref="BeginUpdate">BeginUpdate</see> method.
		/// </remarks>
		public void EndUpdate()
		{
			// An EndUpdate without a matching BeginUpdate is ignored, so the counter never goes
			// negative.
			if (fRedrawCounter == 0)
			{
				return;
			}
			fRedrawCounter--;
			if (fRedrawCounter == 0)
			{
				RedrawInternal = true;
			}
		}

		#endregion InitializeLayout

		#region ISupportInitialize members

		/// <summary>
		/// Signals the object that initialization is starting. Implements the <see cref="ISupportInitialize"/> interface. You should never call this method in your code.
		/// </summary>
		void ISupportInitialize.BeginInit()
		{
			// The designer's initialization bracket shares the BeginUpdate/EndUpdate counter, so
			// property assignments made during initialization do not redraw.
			BeginUpdate();
		}

		/// <summary>
		/// Signals the object that initialization is complete. Implements the <see cref="ISupportInitialize"/> interface. You should never call this method in your code.
		/// </summary>
		void ISupportInitialize.EndInit()
		{
			EndUpdate();

			// After initialization, if the height is still set automatically, one preferred height
			// is computed and applied to the default row, its normal cell height and the automatic
			// group rows, keeping all three equal.
			if (fDefaultRowHeightAutoSet)
			{
				int defaultHeight = GetPreferredRowHeight(true, false);

				DefaultRow.Height = defaultHeight;
				DefaultRow.NormalCellHeight = defaultHeight;
				DefaultAutoGroupRow.Height = defaultHeight;
			}
		}

		#endregion ISupportInitialize members

		#region SystemEvents

		private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
		{
			// Note: Need to update paint styles first before any other update something like
			// for example ... GroupBox, RowHeader, ColHeader, custom paint etc ...

			if (e.Category == UserPreferenceCategory.Window ||
				e.Category == UserPreferenceCategory.Color)
			{
				// Only window and colour preference changes are handled; every other category is
				// ignored.
				fCellControlPaintStyle.OnSettingChange();
				fHeaderControlPaintStyle.OnSettingChange();

				fRowHeader.OnSettingChange();
				if (fCustomControlPaint != null)
				{
					fCustomControlPaint.OnSettingChange();
				}

				// Scroll bars

				int oldWidth = fVScrollBar.Width;
				// The width is captured before resetting to the system default, and the change
				// notification is raised only when it actually differs; the height below follows
				// the same pattern.
				fVScrollBar.SetDefaultWidth();
				if (oldWidth != fVScrollBar.Width)
				{
					OnVScrollBarWidthChanged(EventArgs.Empty);
				}
				int oldHeight = fHScrollBar.Height;
				fHScrollBar.SetDefaultHeight();
				if (oldHeight != fHScrollBar.Height)
				{
					OnHScrollBarHeightChanged(EventArgs.Empty);
				}

				// Columns are auto-resized before the scroll bars are adjusted, so the adjustment
				// sees the new column widths.
				if (fAutoResizeCols)
				{
					DoAutoResizeCols(0, 0, false, true);
				}

				if (fRedraw)
				{
					AdjustScrollBars();
				}
			}
		}

		#endregion SystemEvents

		#region Events

		protected override void OnSizeChanged(EventArgs e)
		{
			// Column auto-resizing runs first, so the scroll bar work that follows uses the final
			// widths.
			if (fAutoResizeCols)
			{
				DoAutoResizeCols(0, 0, false, true);
			}

			if (fRedraw)
			{
				AdjustScrollBars();
			}
			else
			{
				// While redrawing is off, only the bars' positions are recalculated. Each bar is
				// given the other bar's visibility because that decides how much of the edge it
				// can use.
				LayoutVScrollBar(GetBorderSize(), fHScrollBar.Visible);
				LayoutHScrollBar(GetBorderSize(), fVScrollBar.Visible);
			}
			// The base call raises SizeChanged after the layout has been updated; any active
			// in-place edit is then cancelled, since the cell may have moved.
			base.OnSizeChanged(e);

			CancelAnyEdit();
		}

		protected override void OnFontChanged(System.EventArgs e)
		{
			// The header follows the control font only when no header font of its own is set, so
			// only then is a header auto-height pass triggered.
			if (fHeaderFont == null)
			{
				AutoHeightHeaderOnEvent(iGHdrAutoHeightFlags.OnContentsChange, true);
			}

			base.OnFontChanged(e);
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case 132: // WM_NCHITTEST

					// The Point(int) constructor splits the packed value into X from the low word
					// and Y from the high word. The result is in screen coordinates, so it is
					// converted to client coordinates before hit testing.
					Point ptF = new Point(m.LParam.ToInt32());
					ptF = PointToClient(ptF);
					// Horizontal bar, vertical bar and size box are checked in that order; the
					// first match sets the result and returns without calling base.WndProc.
					if (IsPointOverHScrollBar(ptF.X, ptF.Y))
					{
						m.Result = new IntPtr(6); // HTHSCROLL
						return;
					}

					if (IsPointOverVScrollBar(ptF.X, ptF.Y))
					{
						m.Result = new IntPtr(7); // HTVSCROLL
						return;
					}

					// The size box area is reported as a sizing corner when IsDrawSizeBox is true,
					// and as a grow box otherwise.
					if (IsPointOverSizeBox(ptF.X, ptF.Y, false))
					{
						if (IsDrawSizeBox())
						{
							if (RightToLeft == RightToLeft.Yes)
							{
								// In right-to-left layout the size box sits at the bottom-left
								// corner, so a resize hit there is reported as that corner.
								m.Result = new IntPtr(16); // HTBOTTOMLEFT
							}
							else
							{
								m.Result = new IntPtr(17); // HTBOTTOMRIGHT
							}
						}
						else
						{
							m.Result = new IntPtr(4); // HTGROWBOX
						}
						return;
					}

					// Points outside these areas fall through to the default hit test.
					break;

				case 6: // WM_ACTIVATE
				case 8: // WM_KILLFOCUS
				case 31: // WM_CANCELMODE
					// Activation, focus loss and cancel-mode messages all reset the tracked mouse
					// state and stop search-as-you-type, and are then still passed to the base
					// handler.
					EmptyMouse();
					CancelSearchAsType();
					break;

				case 33: // WM_MOUSEACTIVATE
					// When fDoNotFocusOnMouseDown is set, the message returns without calling the
					// base handler, so a click does not activate the control.
					if (fDoNotFocusOnMouseDown)
					{
						m.Result = new IntPtr(3); // MA_NOACTIVATE

						return;
					}
					break;

				case 533: // WM_CAPTURECHANGED
					// Capture changes are forwarded to auto-scroll handling only while
					// auto-scrolling is active.
					if (IsAutoScroll())
					{
						AutoScrollOnCaptureChanged(ref m);
					}
					break;

				case 794: // WM_THEMECHANGED
					OnThemeChanged();
					break;
			}
			base.WndProc(ref m);
		}

		protected override void OnRightToLeftChanged(EventArgs e)
		{
			// It has to measure the space for groups again + to do many things again.
			AdjustScrollBars();

			base.OnRightToLeftChanged(e);
		}

		protected override void OnForeColorChanged(System.EventArgs e)
		{
			// Cells follow the control's ForeColor only while their fore colour is not flagged as
			// specified; Color.Empty makes SetCellCtrlForeColorDirect fall back to ForeColor.
			if ((fSpecifiedColors & iGSpecifiedColors.CellsForeColor) == 0)
			{
				SetCellCtrlForeColorDirect(Color.Empty);
			}

			base.OnForeColorChanged(e);
		}

		#endregion Events

		#region Parent's coordinates

		protected override void OnParentBackColorChanged(System.EventArgs e)
		{
			// Unspecified cell back colours track the parent's back colour, so a change to that
			// colour is passed on here.
			if ((fSpecifiedColors & iGSpecifiedColors.CellsBackColor) == 0)
			{
				SetCellCtrlBackColorDirect(Color.Empty);
			}

			base.OnParentBackColorChanged(e);
		}

		protected override void OnParentChanged(System.EventArgs e)
		{
			// A new parent may have a different back colour, so unspecified cell back colours are
			// refreshed from it.
			if ((fSpecifiedColors & iGSpecifiedColors.CellsBackColor) == 0)
			{
				SetCellCtrlBackColorDirect(Color.Empty);
			}

			base.OnParentChanged(e);
		}

		#endregion

		#region Back/Fore Colors

		private void SetCellCtrlBackColorDirect(Color value)
		{
			// Color.Empty means "inherit": the parent's back colour is used, or the paint style
			// default when there is no parent, and the specified flag is cleared so later parent
			// changes apply again. Any other colour sets the flag and stops that inheritance.
			if (value.IsEmpty)
			{
				if (Parent != null)
				{
					value = Parent.BackColor;
				}
				else
				{
					value = iGControlPaintStyle.cDefaultBackColor;
				}
				fSpecifiedColors &= ~iGSpecifiedColors.CellsBackColor;
			}
			else
			{
				fSpecifiedColors |= iGSpecifiedColors.CellsBackColor;
			}

			fCellControlPaintStyle.BackColor = value;

			// Header and scroll bars take the new colour only while their own flags are clear. For
			// example, with CellsBackColor and ScrollBackColor set, the header follows the new
			// colour but both scroll bars keep theirs.
			if ((fSpecifiedColors & iGSpecifiedColors.HeaderBackColor) == 0)
			{
				fHeaderControlPaintStyle.BackColor = value;
			}

			if ((fSpecifiedColors & iGSpecifiedColors.ScrollBackColor) == 0)
			{
				fHScrollBar.BackColor = value;
				fVScrollBar.BackColor = value;
			}

			// The row header is notified on every call, regardless of the flags.
			fRowHeader.OnParentColorChanged();

			if (fRedraw)
			{
				Invalidate();
			}
		}

		private void SetCellCtrlForeColorDirect(Color value)
		{
			if (value == Color.Empty)
			{
				// Color.Empty resolves to the control's ForeColor and clears the specified flag;
				// any other colour marks the cell fore colour as specified.
				value = ForeColor;
				fSpecifiedColors &= ~iGSpecifiedColors.CellsForeColor;
			}
			else
			{
				fSpecifiedColors |= iGSpecifiedColors.CellsForeColor;
			}

			fCellControlPaintStyle.ForeColor = value;

			// The header fore colour follows the cell colour only while HeaderForeColor is not
			// flagged as specified.
			if ((fSpecifiedColors & iGSpecifiedColors.HeaderForeColor) == 0)
			{
				fHeaderControlPaintStyle.ForeColor = value;
			}

			// Scroll bar fore colours follow only while ScrollForeColor is not flagged as
			// specified.
			if ((fSpecifiedColors & iGSpecifiedColors.ScrollForeColor) == 0)
			{
				fHScrollBar.ForeColor = value;
				fVScrollBar.ForeColor = value;
			}

			if (fRedraw)
			{
				Invalidate();
			}
		}

		#endregion Back/Fore Colors

		#region Dispose

		/// <summary>
		/// Exposes the protected GetService to other code within the assembly.
		/// </summary>
		internal object GetServiceInternal(Type type)
		{
			return GetService(type);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the control and its child controls and optionally releases the managed resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Managed resources are released only on the first call with disposing set, and each
			// field is nulled after it is disposed. fDisposed is set and the base Dispose runs on
			// every call.
			if (!fDisposed)
			{
				if (disposing)
				{
					SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;

					if (fManagerDropDown != null)
					{
						fManagerDropDown.Dispose();
						fManagerDropDown = null;
					}

					if (fTreeBranchPen != null)
					{
						fTreeBranchPen.Dispose();
						fTreeBranchPen = null;
					}
					if (fSearchAsTypeObject != null)
					{
						fSearchAsTypeObject.Dispose();
						fSearchAsTypeObject = null;
					}
				}
			}
			fDisposed = true;

			base.Dispose(disposing);
		}

		#endregion Dispose

		#region Character

		private void SetPasswordCharEffective()
		{
			// A nonzero fPasswordChar is used as is. '\0' means "use the system character", which
			// is read from a temporary text box set to UseSystemPasswordChar.
			if (fPasswordChar != '\0')
			{
				fPasswordCharEffective = fPasswordChar;
			}
			else
			{
				TextBox t = new TextBox();
				t.UseSystemPasswordChar = true;
				// Reading Handle creates the text box window; the message result is cast to the
				// character, and the box is disposed right after.
				fPasswordCharEffective = (char)(int)iGNativeMethods.SendMessage(t.Handle, 0xD2, IntPtr.Zero, IntPtr.Zero);
				t.Dispose();
			}
		}

		#endregion Character.

		#region About

		private bool IsRowFirstVisible(int rowIndex)
		{
			// Walks upward from the row above rowIndex; the first row that is both visible and
			// under an expanded parent makes the answer false. For row 0 the loop does not run and
			// the result is true. The cost grows with rowIndex.
			CheckRowIndex(rowIndex);
			for (--rowIndex; rowIndex >= 0; rowIndex--)
			{
				iGRowData rowData = GetRowDataInternal(rowIndex);
				if (IsRowVisible(rowData.Visible, rowData.ParentExpanded))
				{
					return false;
				}
			}
			return true;
		}

		public void About()
		{
			// The using block disposes the form once the modal dialog closes.
			using (Form f = new iGAboutForm())
			{
				f.ShowDialog(this);
			}
		}

		#endregion About.

		#region Overrides

		#region Handle Recreate

		protected override void OnHandleCreated(EventArgs e)
		{
			// The header is prepared before base.OnHandleCreated raises the HandleCreated event.
			HeaderOnHandleCreated();

			base.OnHandleCreated(e);
		}

		#endregion Handle Recreate.

		#region Coordinates-Processing Related Methods

		private bool IsCellInClientScrollableArea(int rowIndex, int colOrder, bool checkVert, bool checkHorz)
		{
			// With neither direction requested there is nothing to check, so the cell counts as
			// inside.
			if (!checkVert && !checkHorz)
			{
				return true;
			}

			// The cell must lie completely inside the cells area, after that area is trimmed by
			// the frozen rows and columns the cell can scroll beneath. For example, with an area
			// spanning Y 20 to 200, a cell at Y 190 with height 20 ends at 210 and fails the
			// vertical check.
			Rectangle cellBounds = GetCellBounds(rowIndex, colOrder, false);
			Rectangle cellsBounds = GetCellsAreaBounds();
			// It has to take into account frozen areas.
			cellsBounds = ClipFrozenArea(cellsBounds, rowIndex >= fFrozenRowCount, colOrder >= fFrozenColCount);
			if (checkVert)
			{
				if (cellBounds.Y < cellsBounds.Y ||
					cellBounds.Bottom > cellsBounds.Bottom)
				{
					return false;
				}
			}
			if (checkHorz)
			{
				if (cellBounds.X < cellsBounds.X ||
					cellBounds.Right > cellsBounds.Right)
				{
					return false;
				}
			}
			return true;
		}

		private Rectangle ClipFrozenArea(Rectangle rect, bool clipRows, bool clipCols)
		{
			// Rows are clipped only when clipRows is set and there are frozen rows; columns only
			// when clipCols is set and there are frozen columns. The border size and row header
			// width are part of the frozen boundary.
			int brdSize = GetBorderSize();
			int rowHeaderWidth = fRowHeader.GetWidth();

			// RightToLeft

			int d;

			if (fFrozenColCount > 0)
			{
				if (clipCols)
				{
					if (RightToLeft == RightToLeft.Yes)
					{
						// In right-to-left layout the frozen columns sit at the right, so only the
						// rectangle's right end is trimmed back to Width minus frozen width, row
						// header width and border.
						d = rect.X + rect.Width - (Width - fFrozenColsWidth - rowHeaderWidth - brdSize);

						if (d > 0)
						{
							rect.Width -= d;
						}
					}
					else
					{
						// Left-to-right: the boundary is frozen width + row header width + border.
						// For example, 100 + 30 + 1 = 131; a rectangle at X 1 with width 500 gives
						// d = 130 and becomes X 131 with width 370.
						d = (fFrozenColsWidth + rowHeaderWidth + brdSize) - rect.X;

						if (d > 0)
						{
							rect.Width -= d;
							rect.X += d;
						}
					}
				}
			}

			if (fFrozenRowCount > 0)
			{
				if (clipRows)
				{
					// The top boundary is the header and group box height plus the frozen rows'
					// height plus the border; a rectangle starting above it is moved down and
					// shortened by the difference.
					d = GetHeaderWithGroupBoxAreaHeight() + fFrozenRowsHeight + brdSize - rect.Y;
					if (d > 0)
					{
						rect.Height -= d;
						rect.Y += d;
					}
				}
			}
			return rect;
		}

		private bool IsTreeColSpecified()
		{
			// Only indices of 1 or more count as a specified tree column; 0 and negative values do
			// not.
			return fTreeColIndex >= 1;
		}

		/// <summary>
		/// Clears the previously defined column of the tree.
		/// This means, there will be no tree column.
		/// </summary>
		private void ClearTreeColIndex()
		{
			fTreeColIndex = -1;
		}

		private bool IsTreeCol(int colIndex)
		{
			// With the index at -1, no valid column index matches.
			return colIndex == fTreeColIndex;
		}

		#endregion Coordinates-Processing Related Methods.

		#region Actions

		public void PerformAction(iGActions action)
		{
			// Each action maps to one internal navigation or selection call; actions not listed
			// here do nothing.
			switch (action)
			{
				case iGActions.GoNextRow:
					NextRowInternal(true, false);
					break;

				case iGActions.GoNextCol:
					// Column moves pass whether the layout is right-to-left as their first
					// argument, unlike the first-column and last-column actions.
					NextColInternal(RightToLeft == RightToLeft.Yes, true);
					break;

				case iGActions.GoNextPage:
					NextPageInternal(true, false);
					break;

				case iGActions.GoPrevRow:
					PrevRowInternal(true, false);
					break;

				case iGActions.GoPrevCol:
					PrevColInternal(RightToLeft == RightToLeft.Yes, true);
					break;

				case iGActions.GoPrevPage:
					PrevPageInternal(true, false);
					break;

				case iGActions.GoFirstRow:
					FirstRowInternal(true, false);
					break;

				case iGActions.GoFirstCol:
					FirstColInternal(true);
					break;

				case iGActions.GoLastRow:
					LastRowInternal(true, false);
					break;

				case iGActions.GoLastCol:
					LastColInternal(true);
					break;

				case iGActions.GoFirstCell:
					FirstRowColInternal(true, false);
					break;

				case iGActions.GoLastCell:
					LastRowColInternal(true, false);
					break;

				case iGActions.SelectAllCells:
					SelectAllCells();
					break;

				case iGActions.DeselectAllCells:
					DeselectAllCells();
					break;

				case iGActions.SelectAllRows:
					SelectAllRows();
					break;

				case iGActions.DeselectAllRows:
					DeselectAllRows();
					break;

				case iGActions.ExpandAll:
					ExpandCollapseAll(true);
					break;

				case iGActions.CollapseAll:
					ExpandCollapseAll(false);
					break;
			}
		}

		#endregion Actions.

		#region Tooltip

		private void GridToolTipInitFromMouseData()
		{
			// Nothing happens without mouse data, and only the cells and header areas set up a
			// tooltip; any other area leaves the current tooltip as it is.
			if (fMouseData.IsEmpty)
			{
				return;
			}

			switch (fMouseData.Area)
			{
				case iGMouseArea.Cells:
					// Mouse data holds the column's visible order, which is converted to a column
					// index here.
					GridToolTipInit(fMouseData.RowIndex, GetColIndex(fMouseData.ColOrder),
						false, iGColHdrKind.Normal);
					break;

				case iGMouseArea.Header:
					GridToolTipInit(fMouseData.RowIndex, GetColIndexOfColHdr(fMouseData.IsHeaderExtraCell,
						fMouseData.IsRowHdrHdr, fMouseData.RowIndex, fMouseData.ColOrder),
						true, GetColHdrKind(fMouseData.IsHeaderExtraCell, fMouseData.IsRowHdrHdr, fMouseData.ColOrder));
					break;
			}
		}

		private void GridToolTipInit(int rowIndex, int colIndex, bool isHeader, iGColHdrKind colHdrKind)
		{
			object cellValue, cellAuxValue;
			int imageIndex;
			iGStyleBase style, rowStyle, columnStyle;
			// Headers have no auxiliary value and no row style, and use the column's header style.
			// Cells use their own style plus the row and column cell styles.
			if (isHeader)
			{
				iGColHdrData colHdrData = GetColHdrDataInternal(rowIndex, colIndex);
				cellValue = colHdrData.Value;
				cellAuxValue = null;
				imageIndex = colHdrData.ImageIndex;
				style = colHdrData.Style;
				rowStyle = null;
				columnStyle = GetColDataInternal(colIndex).ColHdrStyle;
			}
			else
			{
				iGCellData cellData = GetCellDataInternal(rowIndex, colIndex);
				cellValue = cellData.Value;
				cellAuxValue = cellData.AuxValue;
				imageIndex = cellData.ImageIndex;
				style = cellData.Style;
				rowStyle = GetRowDataInternal(rowIndex).CellStyle;
				columnStyle = GetColDataInternal(colIndex).CellStyle;
			}

			// This variable holds the generic cell value (string of the data value).
			bool isNull;
			string cellText;

			// Cell content.
			bool hasCheckBox;
			bool isChecked;
			int checkSize;
			ImageList imageListCheckBoxes;

			// Resolve the contents depending on the style or replace the style if it is null at the same time.
			GetCellContentsInternal(rowIndex, colIndex, isHeader, cellValue,
				cellAuxValue, imageIndex, style, rowStyle, columnStyle,
				out isNull, out cellText,
				out hasCheckBox, out isChecked, out checkSize, out imageListCheckBoxes);

			// Display tooltip only if cell is partially visible. 
			fToolTipTextForCell = null;
			// Automatic text is offered only for cells and normal column headers, and only when
			// their text or check box is clipped; otherwise it stays null.
			if (!isHeader || colHdrKind == iGColHdrKind.Normal)
			{
				if (IsCellPartClippedInternal(iGClippedCellParts.Text | iGClippedCellParts.CheckBox, true,
					rowIndex, colIndex, isHeader, isNull, cellText, hasCheckBox, checkSize, imageListCheckBoxes,
					style, rowStyle, columnStyle))
				{
					fToolTipTextForCell = cellText;
				}
			}

			// Get tooltip text: from cell (if any) and overriden by event ... 
			if (isHeader)
			{
				// Request handlers receive the text by reference and can replace it, or supply
				// text for a cell that is not clipped.
				DoRequestColHdrToolTipText(rowIndex, colIndex, colHdrKind, ref fToolTipTextForCell);
			}
			else
			{
				DoRequestCellToolTipText(rowIndex, colIndex, ref fToolTipTextForCell);
			}

			// Initialize ...

			if (string.IsNullOrEmpty(fToolTipTextForCell))
			{
				GridToolTipClear();
			}
			else
			{
				GridToolTipSetTo(fToolTipTextForCell);
			}
		}
		#endregion Tooltip

		#endregion Overrides
	}
}
