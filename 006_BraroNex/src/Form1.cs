/*
 * Sets up and runs the main window of a query client. The constructor creates a per-user work
 * directory under ApplicationData with LOG and Downloads subfolders, moving three files from the
 * exe directory the first time the BraroNex folder is created. It then opens the settings file and
 * logger before calling InitializeComponent. Form1_Load restores state from those settings: flags,
 * phonebook, query and field histories, per-type query settings, window geometry and an optional
 * command-line query. Form1_FormClosing writes that state back, disposes each tab's grid updater
 * and deletes temp files that were not edited. Each result tab and its grid share one TabInfo
 * through their Tag properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Dranono.Utils4;
using Six.Renlefen.Client;
using EvteRio.Windows.iGridLib;
using Six.Win;
using Six.Utils.IQ;

namespace BraroNex
{
    public partial class Form1 : Form, IMessageFilter
    {
        /// <summary>
        /// Set to the instance being built as the first step of the constructor, so other code can
        /// reach the form through this static before the form is loaded.
        /// </summary>
        public static Form1 MainForm;


        [DllImport("user32.dll")]
        static extern Boolean ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        /// <summary>
        /// Hands out the backing dictionary itself, so callers change the live phonebook; the
        /// setter swaps the reference. Form1_Load looks up the saved selection among its keys, and
        /// processCommandLine scans its values by address.
        /// </summary>
        public SortedDictionary<string, PhoneBookEntry> Phonebook
        {
            get { return m_phonebook; }
            set { m_phonebook = value; }
        }

        private readonly string[] m_tables =
        {
            "/snapshot/rt/stock/all",
            "/snapshot/rt/derivative/all",
            "/snapshot/rt/index/all",
            "/snapshot/rt/forex/all",
            "/snapshot/rt/debt/otc/all",
            "/snapshot/rt/fund/all",
            "/snapshot/rt/market/stat",
        };

        /// <summary>
        /// Each pair holds a file path and a time. On closing, a file is deleted only if its last
        /// write time is not later than that time. For example, with a stored 10:00 and a write at
        /// 10:05 the file is kept and logged.
        /// </summary>
        readonly List<Tuple<string, DateTime>> m_tempFiles = new List<Tuple<string, DateTime>>();
        /// <summary>
        /// Saved on closing as "X,Y,Width,Height", the same four comma-separated integers that
        /// Form1_Load parses back into Location and Size.
        /// </summary>
        Rectangle m_size;
        readonly Settings m_settings;
        private SIXIQ m_iq;
        /// <summary>
        /// Query history per QueryType, passed through deleteOld on load and on save. After
        /// Form1_Load it holds IQ, RENLEFEN and MDF entries.
        /// </summary>
        private Dictionary<QueryType, PrevTextCollection> m_queries;
        /// <summary>
        /// Field-list history with the same load, save and three-key rules as m_queries.
        /// </summary>
        private Dictionary<QueryType, PrevTextCollection> m_fields;
        private SortedDictionary<string, PhoneBookEntry> m_phonebook;
        PhoneBookEntry m_curentPhoneBookEntry;
        string m_selectedPhonebook;
        private String m_lastQuery = "";
        private bool m_browserOk;
        private bool m_browserAlwaysOk;
        private int m_lastRecordCount = -1;
        private bool m_logQueries;
        private Dictionary<QueryType, QueryLibrary> m_queryLibraries;
        bool m_advanced;
        private readonly SaveFileDialog m_saveDialog = new SaveFileDialog();
        TabPage m_currentTab;
        private readonly string m_workDir;
        public readonly Logger logger;
        private bool m_newTab;
        /// <summary>
        /// The 3000 here is replaced in loadSettings, whose default is 2000, so 2000 applies
        /// whenever the setting is missing.
        /// </summary>
        public int BlippTime = 3000;
        /// <summary>
        /// Replaced in loadSettings from IQ/NumEntriesInHistory, which also defaults to 100.
        /// </summary>
        int m_numEntriesInHistory = 100;
        /// <summary>
        /// Replaced in loadSettings from braronex/requesttimeout, which also defaults to 30.
        /// </summary>
        public int m_reqTimeout = 30;
        private Dictionary<QueryType, QueryLibraryEntry> m_querySettings;
        private ImageList m_imageList;
        public bool ShiftPressed;
        private bool m_sortCols;
        private bool showNulls;
        private bool showZeros;
        private bool m_newConnForEvery;
        private bool m_v1;
        private bool m_searchAll;
        /// <summary>
        /// Passed together with iv to K in both loadSettings and saveSettings, so both directions
        /// use the same pair.
        /// </summary>
        public readonly byte[] dk = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        public readonly byte[] iv = new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 };
        private readonly string logdir;
        private bool m_checkForNewVersion;
        private bool m_showSystemFields;
        private bool m_kmg;
        private string m_proxyName;
        private string m_proxyPassword;
        private string m_proxyAddress;
        private string m_proxyPort;
        private string m_proxyType;
        public bool m_highlightKeyFields;
        public bool m_fullTimestamps;
        private FieldFilters m_fieldFilters;
        private readonly string m_downloadDir;
        const string m_newVersionDownloadBaseUrl = "http://downloads.example/download/BraroNex/";
        /// <summary>
        /// Used by processCommandLine to build a temporary phonebook entry when the host is not in
        /// the phonebook; an empty value makes that path refuse.
        /// </summary>
        public string DefaultUsername;
        public string DefaultPassword;
        string[] m_args;
        SearchForm m_search;
        private bool m_showNewDialog;

        private IContainer components;
        private SplitContainer splitContainer1;
        private iGCellStyle iGrid1DefaultCellStyle;
        private iGColHdrStyle iGrid1DefaultColHdrStyle;
        private iGCellStyle iGrid1RowTextColCellStyle;
        private Button button1;
        private Label lblTime;
        private Label lblRecords;
        private Label label8;
        private ComboBox cmbQuery;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem copyToolStripMenuItem;
        private CheckBox chkAll;
        private ToolStripMenuItem copyAllToolStripMenuItem;
        private ToolStripMenuItem copyRowToolStripMenuItem;
        private ToolStripMenuItem openInExcelToolStripMenuItem;
        private CheckBox chkAllTables;
        private Label lblCacheEntries;
        private TextBox txtCacheTime;
        private Panel panelAdvanced;
        private Label label12;
        private Label label11;
        private Label label13;
        private Label lblCacheRatio;
        private ToolStripMenuItem saveXMLToolStripMenuItem;
        private ToolStripMenuItem showInBrowserToolStripMenuItem;
        private ToolStripMenuItem sortColumnsToolStripMenuItem;
        private Button button8;
        private ComboBox cmbQueries;
        private Button button10;
        private ToolStripMenuItem distinctToolStripMenuItem;
        private ContextMenuStrip contextMenuStrip2;
        private ToolStripMenuItem closeToolStripMenuItem;
        private ToolStripMenuItem closeAllToolStripMenuItem;
        private IconTabControl tabResults;
        private ToolStripMenuItem showURLToolStripMenuItem;
        private ToolTip toolTip1;
        private System.Windows.Forms.Timer timer1;
        private ErrorProvider errorProvider1;
        private Button button2;
        private TextBox txtLimit;
        private TextBox txtSortField;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label10;
        private Button button7;
        private ComboBox cmbSortOrder;
        private Label lblConnectionType;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem openURLToolStripMenuItem1;
        private ToolStripMenuItem sIXIQDocumentationToolStripMenuItem1;
        private ToolStripMenuItem renleFenDocumentationToolStripMenuItem1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem aboutToolStripMenuItem1;
        private ToolStripSeparator toolStripSeparator2;
        private Button btnReload;
        private ToolStripMenuItem printToolStripMenuItem;
        private EvteRio.Windows.iGridLib.Printing.iGPrintManager iGPrintManager1;
        private ToolStripMenuItem adjustColumnWidthsToolStripMenuItem;
        private TextBox txtAgg;
        private Label label24;
        private Label label1;
        private TextBox textBox2;
        private TextBox textBox1;
        private Button button12;
        private Button button13;
        private Label label2;
        private Button button14;
        private Label label3;
        private ComboBox comboBox1;
        private Label label4;
        private Label label14;
        private CheckBox checkBox5;
        private Button button16;
        private CheckBox checkBox6;
        private ComboBox comboBox5;
        private Label label21;
        private Label label22;
        private Label label23;
        private Button button21;
        private Label lblAvgSize;
        private Label label25;
        private Label lblUpdRec;
        private Label label27;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private Panel paneliq1;
        private Panel paneliq2;
        private ComboBox cmbFields;
        private Label label9;
        private Panel panel1;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem listCurrentRENLEFENConnectionsToolStripMenuItem;
        private ToolStripMenuItem displayIQCacheToolStripMenuItem;
        private ToolStripMenuItem openInSeparateWindowToolStripMenuItem;
        private ToolStripMenuItem withColumnHeadersToolStripMenuItem;
        private ToolStripMenuItem withoutColumnHeadersToolStripMenuItem;
        private ToolStripMenuItem openHistoryToolStripMenuItem;
        private ToolStripMenuItem moveGridToSeparateWindowToolStripMenuItem;
        private ToolStripMenuItem copyColumnToolStripMenuItem;
        private ToolStripMenuItem listCurrentIQSessionToolStripMenuItem;
        private ToolStripMenuItem logoutIQToolStripMenuItem;
        private Label lblPingTime;
        private ToolStripMenuItem phonebookToolStripMenuItem;
        private Label lblServer2;
        private Label lblSerber;
        private System.Windows.Forms.Timer timer2;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem openLogToolStripMenuItem;
        private ToolStripMenuItem openLogDirectoryToolStripMenuItem;
        private ToolStripMenuItem checkForNewVersionToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem showFieldsetToolStripMenuItem;
        private Label lblNumUpdates;
        private ToolStripMenuItem gettingStartedGuideToolStripMenuItem;
        private ToolStripMenuItem exportToolStripMenuItem;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem findtCtrlFToolStripMenuItem;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripMenuItem hideSystemFieldsToolStripMenuItem;
        private CheckBox chkLog;
        private Label lblServerInfo;

        public Form1(string[] args)
        {
            // Kept until the end of Form1_Load, where processCommandLine reads the first argument.
            m_args = args;
            MainForm = this;
            // The work directory is built in two levels, each created if missing. The BraroNex
            // level's creation is also the trigger for the one-time migration below.
            m_workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Vendor");
            if (!Directory.Exists(m_workDir)) Directory.CreateDirectory(m_workDir);
            m_workDir = Path.Combine(m_workDir, "BraroNex");
            if (!Directory.Exists(m_workDir))
            {
                Directory.CreateDirectory(m_workDir);
                
                // move files from exe dir to the work dir - migration for existing users
                try { File.Move(Path.Combine(FileUtils.ExeDirectory, "BraroNex.cfg"), Path.Combine(m_workDir, "BraroNex.cfg")); } catch{}
                // Each move has its own empty catch, so a missing source file or an existing
                // target skips only that file. The other moves and the rest of the constructor
                // still run.
                try { File.Move(Path.Combine(FileUtils.ExeDirectory, "phonebook.xml"), Path.Combine(m_workDir, "phonebook.xml")); } catch { }
                try { File.Move(Path.Combine(FileUtils.ExeDirectory, "queries.xml"), Path.Combine(m_workDir, "queries.xml")); }catch{}
            }
            // The log folder must exist before the Logger below is created with it.
            logdir = Path.Combine(m_workDir, "LOG");
            if (!Directory.Exists(logdir))
                Directory.CreateDirectory(logdir);
            // Created here because cleanDownloadDir runs later in this constructor.
            m_downloadDir = Path.Combine(m_workDir, "Downloads");
            if (!Directory.Exists(m_downloadDir))
                Directory.CreateDirectory(m_downloadDir);            
            // Opened after the migration, so a BraroNex.cfg moved from the exe directory is the
            // one read.
            m_settings = new Settings(m_workDir, "BraroNex.cfg");
            // The logger is built before CrashDump, which receives it, and before the startup
            // version line is written.
            logger = new Logger("BraroNex", "SQ", logdir);
            logger.SetDisplay(false);
            logger.Ms = true;
            logger.SetMaxSize(10, 100);
            // The object is not stored; it gets the logger and a crash.dmp path in the work
            // directory.
            new CrashDump(logger, Path.Combine(m_workDir, "crash.dmp"));
            var renlefenClient = new Client(); // need this only to initialize assembly resolver, so InitializeComponent() will find the assemblies
            // Called with fixed literal arguments and empty strings; the return value is
            // discarded.
            Six.Renlefen.Client1.RenlefenStreamingClient.Create("v1:1.2.3.4:1,c", "", "");
            m_iq = new SIXIQ("", "");
            // Builds the version text for the start log. It begins with m_iq's string form and the
            // client's Version, then adds one line per loaded module whose lower-cased path
            // contains "six.renlefen.client1". For example, one such module adds
            // "\nSix.Renlefen.Client1 " followed by its FileVersion.
            var aggregate = m_iq + "\ndotnetapi " + renlefenClient.Version;
            aggregate = Process.GetCurrentProcess().Modules.Cast<ProcessModule>().Where(m => m.FileName.ToLower().Contains("six.renlefen.client1")).Aggregate(
                aggregate, (current, m) => current + "\nSix.Renlefen.Client1 " + m.FileVersionInfo.FileVersion);
            // MainModule is checked for null before its version is read, so the start line is
            // skipped instead of throwing.
            if (Process.GetCurrentProcess().MainModule != null)
                logger.lprintf("Starting Ver {0}\n{1}", Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion, aggregate);
            // Disposed only after its Version has gone into the start log text.
            renlefenClient.Dispose();
            cleanDownloadDir();
            // tabResults exists only after InitializeComponent, so the IconClicked subscription
            // must come after this call.
            InitializeComponent();
            tabResults.IconClicked += tabResults_IconClicked;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The order of the images sets their indexes: 0 IQ, 1 RENLEFEN, 2 OLEDB, 3 MDF. Tab
            // ImageIndex values depend on this order, and addTab uses -1 for no icon.
            m_imageList = new ImageList();
            m_imageList.Images.Add(Properties.Resources.IQ);
            m_imageList.Images.Add(Properties.Resources.RENLEFEN);
            m_imageList.Images.Add(Properties.Resources.OLEDB);
            m_imageList.Images.Add(Properties.Resources.MDF);
            tabResults.ImageList = m_imageList;

            // Creates the first tab so m_currentTab is not null when saveTabState is called
            // further down.
            addTab();

            // Must run before the m_logQueries test. When logging is on, queries.log is deleted at
            // every start; File.Delete does not throw if the file is missing.
            loadSettings();
            if (m_logQueries)
                File.Delete(Path.Combine(m_workDir, "queries.log"));
            // The control's current text is the default, so the designer text stays when the key
            // is absent.
            cmbQuery.Text = m_settings.GetString("IQ", "Query", cmbQuery.Text);
            cmbFields.Text = m_settings.GetString("IQ", "Fields", cmbFields.Text);
            // Read now but applied only after the histories are loaded; an empty string leaves the
            // default position.
            var p = m_settings.GetString("window", "location", "");
            m_selectedPhonebook = m_settings.GetString("IQ", "SelectedPhonebook", "");
            m_saveDialog.FileName = m_settings.GetString("IQ", "LastXmlFilename", "");
            loadQueryLibrary();
            // If loadPhonebook fails, the copy serialized in settings is used, with an empty
            // dictionary as default. The closing handler blanks that key after each run.
            if (!loadPhonebook())
                m_phonebook = (SortedDictionary<string, PhoneBookEntry>)m_settings.GetSerialized("IQ", "Phonebook", new SortedDictionary<string, PhoneBookEntry>());
            // The saved selection is restored only if its key still exists; otherwise
            // m_curentPhoneBookEntry stays null.
            if (m_phonebook.ContainsKey(m_selectedPhonebook))
            {
                m_curentPhoneBookEntry = m_phonebook[m_selectedPhonebook];
                showPhonebook();
            }

            loadFieldFilters();
            // Any exception while reading or casting the stored history, such as a type mismatch,
            // gives null, and the history is rebuilt empty below.
            try { m_queries = deleteOld((Dictionary<QueryType, PrevTextCollection>)m_settings.GetSerialized("History", "Queries", null)); } catch { m_queries = null; }
            try { m_querySettings = (Dictionary<QueryType, QueryLibraryEntry>)m_settings.GetSerialized("IQ", "QuerySettings", null); } catch { m_querySettings = null; }
            if (m_querySettings == null)
                m_querySettings = new Dictionary<QueryType, QueryLibraryEntry>();
            // These checks look at the count. A stored dictionary with IQ and RENLEFEN (count 2)
            // keeps both and gains a fresh MDF entry; an empty one gets all three.
            if (m_querySettings.Count < 2)
            {
                m_querySettings[QueryType.IQ] = new QueryLibraryEntry();
                m_querySettings[QueryType.RENLEFEN] = new QueryLibraryEntry();
            }
            if (m_querySettings.Count < 3)
                m_querySettings[QueryType.MDF] = new QueryLibraryEntry();

            // Every entry gets FixTypes before fillPhonebookMenu builds the menu from them.
            foreach (var phone in m_phonebook.Values)
                phone.FixTypes();
            fillPhonebookMenu();
            if (m_queries == null)
                m_queries = new Dictionary<QueryType, PrevTextCollection>();
            // The same count-based filling as for m_querySettings, so later code can index all
            // three QueryType keys.
            if (m_queries.Count < 2)
            {
                m_queries[QueryType.IQ] = new PrevTextCollection();
                m_queries[QueryType.RENLEFEN] = new PrevTextCollection();
            }
            if (m_queries.Count < 3)
                m_queries[QueryType.MDF] = new PrevTextCollection();
            try { m_fields = deleteOld((Dictionary<QueryType, PrevTextCollection>)m_settings.GetSerialized("History", "Fields", null)); } catch { m_fields = null; }
            if (m_fields == null)
                m_fields = new Dictionary<QueryType, PrevTextCollection>();
            if (m_fields.Count < 2)
            {
                m_fields[QueryType.IQ] = new PrevTextCollection();
                m_fields[QueryType.RENLEFEN] = new PrevTextCollection();
            }
            if (m_fields.Count < 3)
                m_fields[QueryType.MDF] = new PrevTextCollection();

            // Parses "X,Y,Width,Height". For example, "100,50,800,600" gives Location (100,50) and
            // Size 800x600. StartPosition is set to Manual so these values are used. int.Parse
            // throws on a malformed value.
            if (p.Length != 0)
            {
                var wp = p.Split(",".ToCharArray());
                StartPosition = FormStartPosition.Manual;
                var b = new Rectangle(int.Parse(wp[0]), int.Parse(wp[1]), int.Parse(wp[2]), int.Parse(wp[3]));
                Size = b.Size;
                Location = b.Location;
            }
            // Only a saved Maximized state is applied; Minimized or Normal opens as Normal.
            var state = (FormWindowState) m_settings.GetInt("window", "state", (int) FormWindowState.Normal);
            if (state == FormWindowState.Maximized)
                WindowState = state;

            showPhonebook();
            chkAll.Checked = m_settings.GetBool("IQ", "AllFields", false);
            // Static value, written back by Form1_FormClosing.
            SIXIQ.TicketCacheBackup = m_settings.GetString("IQ", "TicketCache");
            saveTabState(m_currentTab);

            fillHistories();
            
            enableDisableControls();
            logger.lprintf("Started");
            // Registered here and removed in Form1_FormClosing, so this form filters application
            // messages only while it is open.
            Application.AddMessageFilter(this);
            if (m_checkForNewVersion)
                ThreadPool.QueueUserWorkItem(checkNewVersion, true);
            // With an empty phonebook, the getting-started page in the exe directory is opened.
            if (m_phonebook.Count == 0)
                openDocument(Path.Combine(FileUtils.ExeDirectory, @"GettingStarted\GettingStarted.html"));
            // do a better adjust of splitter distance
            splitContainer1.SplitterDistance = ClientSize.Height - (button8.Location.Y + button8.Size.Height + button8.Margin.Vertical) - 4 - Padding.Vertical;

            // Runs last so the phonebook, controls and histories are ready before a query
            // executes.
            if (m_args.Length > 0)
                processCommandLine();
        }
        void processCommandLine()
        {
            if (m_args.Length < 1) return;
            var link = m_args[0].Trim();
            // remove URL sheme
            if (link.StartsWith("braronex://"))
            {
                logger.lprintf("Protocol handler invocation: {0}", link);
                link = link.Substring(11);
            }
            var idx = link.IndexOf('/');
            // A link with no '/' is ignored without a message.
            if (idx == -1) return;
            string host = HttpUtility.UrlDecode(link.Substring(0, idx))?.Trim();
            string query = HttpUtility.UrlDecode(link.Substring(idx))?.Trim();
            logger.lprintf("Server: {0}", host);
            logger.lprintf("Query: {0}", query);
            PhoneBookEntry entry = null;
            // The loop does not stop at the first match, so if several entries share the address,
            // the last one wins.
            foreach (var phone in m_phonebook.Values)
                if (phone.AddressAsString() == host)
                {
                    entry = phone;
                    logger.lprintf("Phonebook entry found: {0}", phone.Name);
                }
            // With no matching entry and no default username, the user is shown an error and
            // nothing runs.
            if (entry == null && String.IsNullOrEmpty(DefaultUsername))
            {
                logger.lprintf(SysLogLevel.Error, string.Format("No phone book entry for {0} found", host));
                MessageBox.Show(string.Format("No phone book entry for {0} found", host));
                return;
            }
            // The temporary entry uses the default credentials and is not added to m_phonebook. A
            // host that ParseAddress rejects, or a No answer, stops the query.
            if (entry == null)
            {
                logger.lprintf("Creating temp phonebook entry");
                entry = new PhoneBookEntry { renlefenUsername = DefaultUsername, renlefenPassword = DefaultPassword };
                try { entry.ParseAddress(host); }
                catch
                {
                    logger.lprintf(SysLogLevel.Error, string.Format("Invalid address: {0}", host));
                    MessageBox.Show(string.Format("Invalid address: {0}", host));
                    return;
                }
                if (MessageBox.Show(string.Format("{0} is not in the phone book. Send the default login to it?", host), "BraroNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            // The chosen entry becomes current before the query text is set and run, so
            // executeQuery sees this server.
            m_curentPhoneBookEntry = entry;
            showPhonebook();
            cmbQuery.Text = query;
            executeQuery(ShiftPressed);
        }

        private void loadSettings()
        {
            // Second arguments are the defaults used when a key is missing, e.g. new tab on, nulls
            // and zeros shown, new-version check on.
            m_newTab = m_settings.GetBool("IQ", "newtab", true);
            m_browserAlwaysOk = m_settings.GetBool("special", "browserok");
            m_logQueries = m_settings.GetBool("IQ", "LogQueries", m_logQueries);
            m_sortCols = m_settings.GetBool("IQ", "SortCols");
            // The advanced flag shows the advanced panel and, at the end of this method, four menu
            // items and the log checkbox.
            m_advanced = m_settings.GetBool("special", "advanced");
            panelAdvanced.Visible = m_advanced;
            showNulls = m_settings.GetBool("IQ", "shownulls", true);
            showZeros = m_settings.GetBool("IQ", "showzeros", true);
            m_newConnForEvery = m_settings.GetBool("IQ", "newconn");
            m_searchAll = m_settings.GetBool("IQ", "searchall");
            m_v1 = m_settings.GetBool("IQ", "v1");
            m_checkForNewVersion = m_settings.GetBool("braronex", "checkfornewversion", true);
            m_showSystemFields = m_settings.GetBool("braronex", "sysfields");
            BlippTime = m_settings.GetInt("braronex", "blipptime", 2000);
            m_kmg = m_settings.GetBool("braronex", "kmg");
            m_proxyName = m_settings.GetString("proxy", "username", "");
            m_proxyPassword = m_settings.GetString("proxy", "password", "");
            m_proxyAddress = m_settings.GetString("proxy", "address", "");
            m_proxyPort = m_settings.GetString("proxy", "port", "");
            m_proxyType = m_settings.GetString("proxy", "type", "");
            m_numEntriesInHistory = m_settings.GetInt("IQ", "NumEntriesInHistory", 100);
            m_highlightKeyFields = m_settings.GetBool("braronex", "highlightkeyfields");
            m_fullTimestamps = m_settings.GetBool("braronex", "fulltimestamps");
            m_reqTimeout = m_settings.GetInt("braronex", "requesttimeout", 30);
            DefaultUsername = m_settings.GetString("default", "username", "");
            DefaultPassword = m_settings.GetString("default", "password", "");

            // The stored value is Base64 text that is converted and passed through K's d method.
            // An empty value stays empty. Text that is not valid Base64 makes
            // Convert.FromBase64String throw here.
            if (!String.IsNullOrEmpty(DefaultPassword))
            {
                var d = new K(dk, iv);
                DefaultPassword = d.d(Convert.FromBase64String(DefaultPassword));
            }
            listCurrentRENLEFENConnectionsToolStripMenuItem.Visible = m_advanced;
            displayIQCacheToolStripMenuItem.Visible = m_advanced;
            listCurrentIQSessionToolStripMenuItem.Visible = m_advanced;
            logoutIQToolStripMenuItem.Visible = m_advanced;
            chkLog.Visible = m_advanced;
        }
        /// <summary>
        /// Writes only newtab, LogQueries, shownulls, SortCols and the default credentials. Other
        /// flags read by loadSettings are not written here.
        /// </summary>
        public void saveSettings()
        {
            m_settings.SetBool("IQ", "newtab", m_newTab);
            m_settings.SetBool("IQ", "LogQueries", m_logQueries);
            m_settings.SetBool("IQ", "shownulls", showNulls);
            m_settings.SetBool("IQ", "SortCols", m_sortCols);
            var d = new K(dk, iv);
            m_settings.SetString("default", "username", DefaultUsername);
            // Mirrors loadSettings: the password goes through K's e method and is stored as
            // Base64, so the next load can reverse it.
            m_settings.SetString("default", "password", Convert.ToBase64String(d.e(DefaultPassword)));
        }
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            logger.lprintf("Stopping");
            logMemoryUsage();
            // Removed first so no filtered messages reach the form while it shuts down.
            Application.RemoveMessageFilter(this);
            saveSettings();
            saveQuerySettings();
            // Uses the "X,Y,Width,Height" format that Form1_Load parses.
            m_settings.SetString("window", "location", String.Format("{0},{1},{2},{3}", m_size.X, m_size.Y, m_size.Width, m_size.Height));
            // Saved as an integer; Form1_Load acts only on Maximized.
            m_settings.SetInt("window", "state", (int)WindowState);
            m_settings.SetString("IQ", "Query", cmbQuery.Text);
            m_settings.SetString("IQ", "Fields", cmbFields.Text);
            m_settings.SetSerialized("History", "Queries", deleteOld(m_queries));
            // Blanks the settings copy of the phonebook; savePhonebook below writes the current
            // one.
            m_settings.SetString("IQ", "Phonebook", "");
            // The current entry's Name is stored, and Form1_Load looks it up as a phonebook key.
            m_settings.SetString("IQ", "SelectedPhonebook", m_curentPhoneBookEntry == null ? "" : m_curentPhoneBookEntry.Name);
            m_settings.SetBool("IQ", "AllFields", chkAll.Checked);
            m_settings.SetString("IQ", "TicketCache", SIXIQ.TicketCacheBackup);
            m_settings.SetString("IQ", "LastXmlFilename", m_saveDialog.FileName ?? "");
            m_settings.SetSerialized("History", "Fields", deleteOld(m_fields));
            m_settings.SetSerialized("IQ", "QuerySettings", m_querySettings);
            savePhonebook();

            // dispose grid updaters
            foreach (TabPage page in tabResults.TabPages)
            {
                var ti = (TabInfo)page.Tag;
                if (ti != null && ti.gridUpdater != null)
                {
                    ti.gridUpdater.Dispose();
                }
            }

            foreach (var t in m_tempFiles)
            {
                try
                {
                    if (File.GetLastWriteTime(t.Item1) > t.Item2)
                        logger.lprintf("Temp file modified - don't delete: {0}", t.Item1);
                    else
                    {
                        logger.lprintf("Delete temp file: {0}", t.Item1);
                        File.Delete(t.Item1);
                    }
                } catch {}
            }
            logger.lprintf("Stopped");
            // Disposed last, so every step above can still log, including "Stopped".
            logger.Dispose();
        }


        /// <summary>
        /// Clicking a tab's icon closes that tab. The null-conditional calls let a tab without a
        /// TabInfo or updater close too, and the updater is disposed before the tab is removed.
        /// </summary>
        void tabResults_IconClicked(int tabPageIndex)
        {
            ((TabInfo)tabResults.TabPages[tabPageIndex].Tag)?.gridUpdater?.Dispose();
            removeTab(tabResults.TabPages[tabPageIndex]);
        }

        /// <summary>
        /// Each call creates a tab page and an iGrid that share one TabInfo through their Tag
        /// properties, selects the page and makes it m_currentTab.
        /// </summary>
        private void addTab()
        {
            // ImageIndex -1 shows no icon until a query sets one from m_imageList.
            var tp = new TabPage { Text = "", ImageIndex = -1 };
            var g = new iGrid();
            var ti = new TabInfo { grid = g };
            tabResults.TabPages.Add(tp);
            tabResults.SelectedTab = tp;
            tp.Tag = ti;
            // KeyDown is wired on both the tab page and the grid to the same handler.
            tp.KeyDown += g_KeyDown;
            m_currentTab = tp;
            g.Tag = ti;
            // Rows are allocated in blocks of 500.
            g.PageCapacity = 500;
            g.ReadOnly = true;
            g.Parent = tp;
            g.Dock = DockStyle.Fill;
            // Every grid shares the same context menu and the same designer cell and header
            // styles.
            g.ContextMenuStrip = contextMenuStrip1;
            g.DefaultCol.CellStyle = iGrid1DefaultCellStyle;
            g.DefaultCol.ColHdrStyle = iGrid1DefaultColHdrStyle;
            g.GridLines.Horizontal = new iGPenStyle(SystemColors.ControlDark, 1, System.Drawing.Drawing2D.DashStyle.Dot);
            g.GridLines.Vertical = new iGPenStyle(SystemColors.ControlDark, 1, System.Drawing.Drawing2D.DashStyle.Dot);
            g.RowTextCol.CellStyle = iGrid1RowTextColCellStyle;
            // All grids get the same handlers; handlers can reach the tab's state through the
            // grid's Tag.
            g.CellMouseDown += grdResult_CellMouseDown;
            g.BeforeContentsSorted += grdResult_BeforeContentsSorted;
            g.RequestColHdrToolTipText += g_RequestColHdrToolTipText;
            g.CellDoubleClick += g_CellDoubleClick;
            g.AfterContentsSorted += g_AfterContentsSorted;
            g.KeyDown += g_KeyDown;
            g.KeyUp += g_KeyUp;
            g.CellDynamicContents += GOnCellDynamicContents;
            // Row mode with multi-extended selection. Selected cells are black on yellow whether
            // or not the grid has focus.
            g.RowMode = true;
            g.SelCellsBackColor = Color.Yellow;
            g.SelCellsForeColor = Color.Black;
            g.SelCellsBackColorNoFocus = Color.Yellow;
            g.SelCellsForeColorNoFocus = Color.Black;
            g.SelectionMode = iGSelectionMode.MultiExtended;
        }
    }
}
