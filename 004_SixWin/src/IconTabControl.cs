/*
 * An owner-drawn TabControl that paints a 16x16 icon near the right edge of each tab header, then
 * the page's ImageList image and its text. A left click on an icon raises IconClicked with that
 * tab's index, and a right click on a header selects that tab. OnDrawItem caches each tab's drawn
 * width, and GetIconRect reads it back for both painting and hit testing. As a result, icon clicks
 * only line up with what is painted once a tab has been drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Six.Win
{
    //设置控件的图标
    [ToolboxBitmap(typeof(System.Windows.Forms.TabControl))]
    public class IconTabControl : TabControl
    {
        /// <summary>
        /// Raised from WndProc when the left button goes down inside a tab's icon rectangle. The
        /// press is swallowed even when no handler is attached, so the tab does not get selected.
        /// </summary>
        public event IconClickHandler IconClicked;

        /// <summary>
        /// Raw window message ids, compared against Message.Msg in WndProc.
        /// </summary>
        const uint WM_LBUTTONDOWN = 0x0201;
        const uint WM_RBUTTONDOWN = 0x0204;

        //保存TabPage的宽度信息
        private Dictionary<int, int> _tabWidths = new Dictionary<int, int>();

        //关闭图标
        private System.Drawing.Icon _icon = global::Six.Win.Properties.Resources.window_close;
        //图标位于未选定项的偏移
        public int m_XOffsetNormal = -14;
        //图标位于选定项的偏移
        public int m_XOffsetSelected = -22;
        //选定项的颜色
        private Color m_SelectedTabColor = Color.FromName("Control");


        #region Construct

        public IconTabControl()
        {
            // OwnerDrawFixed routes all header painting through OnDrawItem. The horizontal padding
            // of 14 widens each header to leave room for the icon.
            this.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.Padding = new System.Drawing.Point(14, 3);
        }

        #endregion

        #region overrided methods

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // The width is cached by index so GetIconRect, which WndProc also calls, can place the
            // icon without any draw arguments.
            SetTabWidth(e.Index, e.Bounds.Width);
            Rectangle tabArea = this.GetTabRect(e.Index);
            // Selected is masked out, since other state flags such as Focus may be set with it.
            if ((e.State & DrawItemState.Selected) != 0)
            {
                using (Brush brush = new SolidBrush(m_SelectedTabColor))
                    e.Graphics.FillRectangle(brush, tabArea);
            }

            //在Tab上显式Icon
            if (_icon != null)
            {
                Rectangle rectIcon = GetIconRect(e.Index, tabArea);
                e.Graphics.DrawIcon(_icon, rectIcon);                
            }

            //显式Tab文本
            Rectangle rectImage = new Rectangle(tabArea.X, tabArea.Y, tabArea.Width, tabArea.Height);
            // The image's top-left corner sits 2 pixels right of and below the tab's corner.
            rectImage.Offset(2, 2);
            bool isImage = false;
            if (this.ImageList != null)
            {
                TabPage page = this.TabPages[e.Index];
                if (page.ImageIndex >= 0)
                {
                    this.ImageList.Draw(e.Graphics, new Point(rectImage.X, rectImage.Y), page.ImageIndex);
                    isImage = true;
                }
            }

            string tabName = this.TabPages[e.Index].Text;
            Font tabFont = this.Font;
            Brush textBrush = Brushes.Black;

            Rectangle rectName = new Rectangle(tabArea.X, tabArea.Y, tabArea.Width, tabArea.Height);
            if (isImage)
            {
                // Shifts the text past the image, counting it as 16 pixels wide plus a 2-pixel
                // gap.
                rectName.Offset(16+2, 4);
            }
            else
            {
                rectName.Offset(2, 4);
            }
            // The text is drawn at a point with no clipping, in black whatever the tab's state.
            e.Graphics.DrawString(tabName, tabFont, textBrush, new PointF(rectName.X, rectName.Y));

        }

        /// <summary>
        /// 在图标上捕获鼠标单击事件
        /// 在标签上捕获右键事件，实现标签工作区可由右键进行切换
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_LBUTTONDOWN && _icon != null)
            {
                int tab = -1;

                // Uses the cursor position at the time the message is processed, converted to
                // client coordinates.
                Point pt = PointToClient(Cursor.Position);
                // The loop does not break, so if icon rectangles overlap, the last matching index
                // wins.
                for (int i = 0; i < this.TabCount; ++i)
                {
                    Rectangle rectIcon = GetIconRect(i, GetTabRect(i));
                    if (rectIcon.Contains(pt))
                    {
                        tab = i;
                    }
                }

                if (tab != -1)
                {
                    if (IconClicked != null)
                    {
                        IconClicked(tab);
                    }
                }
                else
                {
                    // A left click outside every icon falls through to the base TabControl, so
                    // ordinary tab selection still works.
                    base.WndProc(ref m);          
                }
            }
            else if (m.Msg == WM_RBUTTONDOWN)
            {
                int tab = -1;

                Point pt = PointToClient(Cursor.Position);
                for (int i = 0; i < this.TabCount; ++i)
                {
                    Rectangle rectTab = GetTabRect(i);
                    if (rectTab.Contains(pt))
                    {
                        tab = i;
                    }
                }

                if (tab != -1)
                {
                    // Selects the right-clicked tab and returns, keeping the message from the base
                    // handler.
                    SelectedIndex = tab;
                    return;
                }
                else
                {
                    base.WndProc(ref m);  
                }

            }
            else
            {
                base.WndProc(ref m);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// 计算图标的位置
        /// </summary>
        /// <param name="index"></param>
        /// <param name="tabRect"></param>
        /// <returns></returns>
        private Rectangle GetIconRect(int index, Rectangle tabRect)
        {
            Rectangle rectIcon = new Rectangle(tabRect.Location, tabRect.Size);
            rectIcon.Width = 16;
            rectIcon.Height = 16;

            int offset = m_XOffsetNormal;
            if (index == this.SelectedIndex)
            {
                offset = m_XOffsetSelected;
            }
            // Example: a selected tab at X=100 with a cached width of 120 gets its icon at
            // X=100+120-22=198, Y=top+2. The same tab unselected, with offset -14, gets X=206. A
            // tab that was never drawn has width 0, which puts the icon left of the tab.
            rectIcon.Offset(GetTabWidth(index) + offset, 2);
            return rectIcon;
        }

        /// <summary>
        /// 保存TabPage宽度信息
        /// </summary>
        private void SetTabWidth(int index, int width)
        {
            // Entries are keyed by tab index, overwritten on each paint and never removed.
            if (_tabWidths.ContainsKey(index))
            {
                _tabWidths[index] = width;
            }
            else
            {
                _tabWidths.Add(index, width);
            }
        }

        /// <summary>
        /// 获取TabPage宽度信息
        /// </summary>
        private int GetTabWidth(int index)
        {
            // Returns 0 for a tab that has not been drawn yet.
            int width = 0;
            if (_tabWidths.ContainsKey(index))
            {
                width = _tabWidths[index];
            }
            return width;
        }
        #endregion

        #region public property

        /// <summary>
        /// 图标
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get 
            { 
                return _icon; 
            }
            set 
            { 
                // A null icon turns off both icon drawing and the left-click interception. No
                // repaint is requested here.
                _icon = value; 
            }
        }

        /// <summary>
        /// 图标位于未选定项的偏移
        /// </summary>
        public int XOffsetNormal
        {
            get
            {
                return m_XOffsetNormal;
            }
            set
            {
                // GetIconRect reads this field on every call, so a change affects the next paint
                // and the next hit test.
                m_XOffsetNormal = value;
            }
        }

        /// <summary>
        /// 图标位于选定项的偏移
        /// </summary>
        public int XOffsetSelected
        {
            get
            {
                return m_XOffsetSelected;
            }
            set
            {
                m_XOffsetSelected = value;
            }
        }

        /// <summary>
        /// 选定项的颜色
        /// </summary>
        public Color SelectedTabColor
        {
            get { return m_SelectedTabColor; }
            // Used only to fill the header of the selected tab.
            set { m_SelectedTabColor = value; }
        }
        #endregion
    }

    /// <summary>
    /// Receives the zero-based index of the tab whose icon was clicked.
    /// </summary>
    public delegate void IconClickHandler(int tabPageIndex);
}
