using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;
using Six.Win;

namespace BraroNex
{
    public partial class Form1
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            iGrid1DefaultCellStyle = new iGCellStyle();
            iGrid1DefaultColHdrStyle = new iGColHdrStyle();
            iGrid1RowTextColCellStyle = new iGCellStyle();
            splitContainer1 = new SplitContainer();
            tabResults = new IconTabControl();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem("&File");
            openLogToolStripMenuItem = new ToolStripMenuItem("Open log");
            openLogDirectoryToolStripMenuItem = new ToolStripMenuItem("Open log directory");
            toolStripMenuItem2 = new ToolStripSeparator();
            exitToolStripMenuItem = new ToolStripMenuItem("E&xit");
            phonebookToolStripMenuItem = new ToolStripMenuItem("&Phonebook");
            helpToolStripMenuItem = new ToolStripMenuItem("&Help");
            gettingStartedGuideToolStripMenuItem = new ToolStripMenuItem("Getting started guide");
            checkForNewVersionToolStripMenuItem = new ToolStripMenuItem("Check for new version");
            toolsToolStripMenuItem = new ToolStripMenuItem("&Tools");
            listCurrentRENLEFENConnectionsToolStripMenuItem = new ToolStripMenuItem("List current RENLEFEN connections");
            displayIQCacheToolStripMenuItem = new ToolStripMenuItem("Display IQ cache");
            listCurrentIQSessionToolStripMenuItem = new ToolStripMenuItem("List current IQ sessions");
            logoutIQToolStripMenuItem = new ToolStripMenuItem("Logout IQ");
            contextMenuStrip1 = new ContextMenuStrip(components);
            saveXMLToolStripMenuItem = new ToolStripMenuItem("Save XML...");
            showFieldsetToolStripMenuItem = new ToolStripMenuItem("Show fieldset");
            hideSystemFieldsToolStripMenuItem = new ToolStripMenuItem("Hide system fields");
            openHistoryToolStripMenuItem = new ToolStripMenuItem("Open history");
            showURLToolStripMenuItem = new ToolStripMenuItem("Show URL");
            timer1 = new System.Windows.Forms.Timer(components);
            label8 = new Label();
            cmbQuery = new ComboBox();
            lblConnectionType = new Label();
            label9 = new Label();
            cmbFields = new ComboBox();
            chkAll = new CheckBox();
            label5 = new Label();
            txtLimit = new TextBox();
            label6 = new Label();
            txtSortField = new TextBox();
            label7 = new Label();
            cmbSortOrder = new ComboBox();
            label24 = new Label();
            txtAgg = new TextBox();
            label10 = new Label();
            txtCacheTime = new TextBox();
            chkLog = new CheckBox();
            button8 = new Button();
            lblRecords = new Label();
            lblTime = new Label();
            lblPingTime = new Label();
            panelAdvanced = new Panel();
            lblServerInfo = new Label();
            lblCacheEntries = new Label();
            lblCacheRatio = new Label();
            lblAvgSize = new Label();
            lblUpdRec = new Label();
            lblNumUpdates = new Label();

            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                openLogToolStripMenuItem, openLogDirectoryToolStripMenuItem, toolStripMenuItem2, exitToolStripMenuItem });
            // the advanced tools, shown when special/advanced is set
            toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                listCurrentRENLEFENConnectionsToolStripMenuItem, displayIQCacheToolStripMenuItem,
                listCurrentIQSessionToolStripMenuItem, logoutIQToolStripMenuItem });
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                gettingStartedGuideToolStripMenuItem, checkForNewVersionToolStripMenuItem });
            // the phonebook's entries are added when it is loaded
            menuStrip1.Items.AddRange(new ToolStripItem[] {
                fileToolStripMenuItem, phonebookToolStripMenuItem, toolsToolStripMenuItem, helpToolStripMenuItem });
            menuStrip1.Dock = DockStyle.Top;

            // the grid's menu
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                saveXMLToolStripMenuItem, showFieldsetToolStripMenuItem, hideSystemFieldsToolStripMenuItem,
                openHistoryToolStripMenuItem, showURLToolStripMenuItem });

            timer1.Interval = 1000;
            timer1.Tick += timer1_Tick;
            timer1.Enabled = true;
            openLogToolStripMenuItem.Click += (s, e) => openDocument(logger.Filename);
            openLogDirectoryToolStripMenuItem.Click += (s, e) => openDocument(logdir);
            exitToolStripMenuItem.Click += (s, e) => Close();
            gettingStartedGuideToolStripMenuItem.Click += (s, e) => openDocument(Path.Combine(FileUtils.ExeDirectory, @"GettingStarted\GettingStarted.html"));
            checkForNewVersionToolStripMenuItem.Click += (s, e) => ThreadPool.QueueUserWorkItem(checkNewVersion, false);
            listCurrentRENLEFENConnectionsToolStripMenuItem.Click += listCurrentRENLEFENConnectionsToolStripMenuItem_Click;
            displayIQCacheToolStripMenuItem.Click += displayIQCacheToolStripMenuItem_Click;
            listCurrentIQSessionToolStripMenuItem.Click += listCurrentIQSessionToolStripMenuItem_Click;
            logoutIQToolStripMenuItem.Click += logoutIQToolStripMenuItem_Click;
            saveXMLToolStripMenuItem.Click += saveXMLToolStripMenuItem_Click;
            showFieldsetToolStripMenuItem.Click += showFieldsetToolStripMenuItem_Click;
            hideSystemFieldsToolStripMenuItem.Click += hideSystemFieldsToolStripMenuItem_Click;
            openHistoryToolStripMenuItem.Click += openHistoryToolStripMenuItem_Click;
            showURLToolStripMenuItem.Click += showURLToolStripMenuItem_Click;

            // results above (the menu on top of them), the query panel below
            splitContainer1.Size = new Size(1000, 700);
            splitContainer1.SplitterDistance = 560;
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Orientation = Orientation.Horizontal;
            splitContainer1.FixedPanel = FixedPanel.Panel2;
            tabResults.Dock = DockStyle.Fill;
            tabResults.SelectedIndexChanged += tabResults_SelectedIndexChanged;
            splitContainer1.Panel1.Controls.Add(tabResults);
            splitContainer1.Panel1.Controls.Add(menuStrip1);

            var anchorLR = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            place(label8, "Query", 8, 11, 70);
            place(cmbQuery, null, 80, 8, 640);
            cmbQuery.Anchor = anchorLR;
            cmbQuery.KeyDown += cmbQuery_KeyDown;
            place(lblConnectionType, "", 730, 11, 260);
            lblConnectionType.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            place(label9, "Fields", 8, 39, 70);
            place(cmbFields, null, 80, 36, 640);
            cmbFields.Anchor = anchorLR;
            place(chkAll, "All fields", 730, 36, 100);
            chkAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chkAll.CheckedChanged += (s, e) => enableDisableControls();
            place(label5, "Limit", 8, 67, 70);
            place(txtLimit, "", 80, 64, 60);
            place(label6, "Sort field", 150, 67, 70);
            place(txtSortField, "", 222, 64, 110);
            place(label7, "Sort order", 342, 67, 70);
            place(cmbSortOrder, null, 414, 64, 70);
            cmbSortOrder.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSortOrder.Items.AddRange(new object[] { "", "ASC", "DESC" });
            place(label24, "Aggregation", 494, 67, 80);
            place(txtAgg, "", 576, 64, 50);
            place(label10, "Cache time", 636, 67, 76);
            place(txtCacheTime, "", 714, 64, 50);
            place(chkLog, "Log data", 774, 64, 90);
            place(button8, "Execute", 80, 92, 90);
            button8.Click += button8_Click;
            place(lblRecords, "", 180, 97, 110);
            place(lblTime, "", 290, 97, 150);
            place(lblPingTime, "", 440, 97, 80);

            panelAdvanced.SetBounds(520, 92, 480, 24);
            int x = 0;
            foreach (var l in new[] { lblCacheEntries, lblCacheRatio, lblAvgSize, lblUpdRec, lblNumUpdates, lblServerInfo }) {
                l.SetBounds(x, 5, 80, 16);
                panelAdvanced.Controls.Add(l);
                x += 80;
            }
            splitContainer1.Panel2.Controls.Add(panelAdvanced);

            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1000, 700);
            Controls.Add(splitContainer1);
            MainMenuStrip = menuStrip1;
            KeyPreview = true;
            Text = "BraroNex";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            LocationChanged += Form1_LocationSizeChanged;
            SizeChanged += Form1_LocationSizeChanged;
        }

        void place(Control c, string text, int x, int y, int width)
        {
            if (text != null) c.Text = text;
            c.SetBounds(x, y, width, c.Height);
            splitContainer1.Panel2.Controls.Add(c);
        }
    }
}
