using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Serialization;
using Dranono.Utils4;
using EvteRio.Windows.iGridLib;

namespace BraroNex
{
    public partial class Form1
    {
        /// <summary>
        /// Only plain key messages count; presses that arrive as WM_SYSKEYDOWN or WM_SYSKEYUP leave
        /// ShiftPressed as it was.
        /// </summary>
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101;

        /// <summary>
        /// Sees queued messages before any control does, so ShiftPressed follows Shift whichever
        /// control has focus. Returning false lets the message go on to its control.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP) && (Keys)(int)m.WParam == Keys.ShiftKey)
                ShiftPressed = m.Msg == WM_KEYDOWN;
            return false;
        }

        /// <summary>
        /// With no phonebook entry selected, RENLEFEN is taken as the query type.
        /// </summary>
        QueryType currentQueryType()
        {
            return m_curentPhoneBookEntry == null ? QueryType.RENLEFEN : m_curentPhoneBookEntry.queryType;
        }

        // Opens a file or link with the desktop's program; Mono's shell start can't, so xdg-open does it there.
        void openDocument(string path)
        {
            try { Process.Start(path); }
            catch (Win32Exception)
            {
                // Only file paths get the platform separator; anything containing :// is passed on
                // as it is.
                if (!path.Contains("://")) path = path.Replace('\\', Path.DirectorySeparatorChar);
                // The quotes keep a path with spaces as one argument.
                Process.Start("xdg-open", "\"" + path + "\"");
            }
        }

        // One item per phonebook entry; choosing one makes it the current entry, as a start link does.
        void fillPhonebookMenu()
        {
            foreach (var p in m_phonebook.Values)
            {
                // A copy per item, so each menu item's handler keeps its own entry.
                var entry = p;
                phonebookToolStripMenuItem.DropDownItems.Add(p.Name, null, (s, e) =>
                {
                    m_curentPhoneBookEntry = entry;
                    showPhonebook();
                });
            }
        }

        void cleanDownloadDir()
        {
            // Only files directly in the folder are deleted. A file that can't be deleted is
            // logged and the rest are still removed.
            foreach (var f in Directory.GetFiles(m_downloadDir))
                try { File.Delete(f); } catch (Exception e) { logger.lprintf("Can't delete {0}: {1}", f, e.Message); }
        }

        void loadQueryLibrary()
        {
            // Every query type gets an empty library first, so lookups by type never miss, even
            // when the file is absent or unreadable.
            m_queryLibraries = new Dictionary<QueryType, QueryLibrary>();
            foreach (QueryType t in Enum.GetValues(typeof(QueryType)))
                m_queryLibraries[t] = new QueryLibrary { Type = t };
            var file = Path.Combine(m_workDir, "queries.xml");
            if (!File.Exists(file)) return;
            try
            {
                // Libraries in the file replace the defaults by Type. If two share a Type, the
                // later one wins.
                using (var r = File.OpenRead(file))
                    foreach (var lib in (QueryLibrary[])new XmlSerializer(typeof(QueryLibrary[])).Deserialize(r))
                        m_queryLibraries[lib.Type] = lib;
            }
            catch (Exception e) { logger.lprintf(SysLogLevel.Error, "Can't read {0}: {1}", file, e.Message); }
        }

        bool loadPhonebook()
        {
            var file = Path.Combine(m_workDir, "phonebook.xml");
            if (!File.Exists(file)) return false;
            try
            {
                // The old phonebook is dropped before reading, so after a failed read it is empty
                // and false comes back.
                m_phonebook = new SortedDictionary<string, PhoneBookEntry>();
                // Entries are keyed by name, with a null name stored as "". Equal names keep the
                // last entry. The map stays sorted by name for the menu and for the saved file.
                using (var r = File.OpenRead(file))
                    foreach (var p in (List<PhoneBookEntry>)new XmlSerializer(typeof(List<PhoneBookEntry>)).Deserialize(r))
                        m_phonebook[p.Name ?? ""] = p;
                return true;
            }
            catch (Exception e)
            {
                logger.lprintf(SysLogLevel.Error, "Can't read {0}: {1}", file, e.Message);
                return false;
            }
        }

        void savePhonebook()
        {
            // File.Create empties an existing file, and errors are not caught here.
            using (var w = File.Create(Path.Combine(m_workDir, "phonebook.xml")))
                new XmlSerializer(typeof(List<PhoneBookEntry>)).Serialize(w, m_phonebook.Values.ToList());
        }

        void showPhonebook()
        {
            var e = m_curentPhoneBookEntry;
            // An entry without a name is shown by its address.
            lblConnectionType.Text = e == null ? "No connection" : string.Format("{0} ({1})", string.IsNullOrEmpty(e.Name) ? e.AddressAsString() : e.Name, e.type);
            QueryLibraryEntry s;
            // With no stored settings for the query type, the limit, sort, aggregation and cache
            // fields keep what they showed before.
            if (m_querySettings != null && m_querySettings.TryGetValue(currentQueryType(), out s))
            {
                txtLimit.Text = s.Limit;
                txtSortField.Text = s.SortField;
                cmbSortOrder.Text = s.SortOrder;
                txtAgg.Text = s.Aggregation;
                txtCacheTime.Text = s.CacheTime;
            }
            fillHistories();
            enableDisableControls();
        }

        void saveQuerySettings()
        {
            QueryLibraryEntry s;
            // Nothing is stored when there are no settings for the current query type.
            if (m_querySettings == null || !m_querySettings.TryGetValue(currentQueryType(), out s)) return;
            s.Query = cmbQuery.Text;
            s.Fields = cmbFields.Text;
            s.Limit = txtLimit.Text;
            s.SortField = txtSortField.Text;
            s.SortOrder = cmbSortOrder.Text;
            s.Aggregation = txtAgg.Text;
            s.CacheTime = txtCacheTime.Text;
        }

        void loadFieldFilters()
        {
            // When nothing is stored under IQ/FieldFilters, an empty FieldFilters is used rather
            // than null.
            m_fieldFilters = (FieldFilters)m_settings.GetSerialized("IQ", "FieldFilters", null) ?? new FieldFilters();
        }

        // Keeps the newest m_numEntriesInHistory entries of each history.
        Dictionary<QueryType, PrevTextCollection> deleteOld(Dictionary<QueryType, PrevTextCollection> history)
        {
            // A null dictionary passes through. The lists are trimmed in place and the same
            // dictionary is returned.
            if (history == null) return null;
            foreach (var h in history.Values)
            {
                // Newest first, so trimming the tail drops the oldest. With a limit of 20 and 25
                // entries, the 5 oldest go.
                h.Sort((a, b) => b.TimeStamp.CompareTo(a.TimeStamp));
                if (h.Count > m_numEntriesInHistory)
                    h.RemoveRange(m_numEntriesInHistory, h.Count - m_numEntriesInHistory);
            }
            return history;
        }

        void fillHistories()
        {
            fill(cmbQuery, m_queries);
            fill(cmbFields, m_fields);
        }

        void fill(ComboBox cmb, Dictionary<QueryType, PrevTextCollection> history)
        {
            PrevTextCollection h;
            // The typed text is kept across the refill so clearing the items doesn't lose it.
            var text = cmb.Text;
            cmb.Items.Clear();
            if (history != null && history.TryGetValue(currentQueryType(), out h))
                cmb.Items.AddRange(h.Select(p => (object)p.Value).ToArray());
            cmb.Text = text;
        }

        void saveTabState(TabPage tab)
        {
            // A missing page, or a page without a TabInfo, keeps no state.
            var ti = tab?.Tag as TabInfo;
            if (ti == null) return;
            ti.entry = m_curentPhoneBookEntry;
            ti.query = cmbQuery.Text;
            ti.fields = cmbFields.Text;
        }

        void tabResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The page being left is saved before m_currentTab moves on. In the other order, its
            // state would be written to the new page.
            saveTabState(m_currentTab);
            m_currentTab = tabResults.SelectedTab;
            var ti = m_currentTab?.Tag as TabInfo;
            // A page with no entry leaves the current connection and query fields as they are.
            if (ti?.entry == null) return;
            m_curentPhoneBookEntry = ti.entry;
            cmbQuery.Text = ti.query;
            cmbFields.Text = ti.fields;
            showPhonebook();
        }

        void enableDisableControls()
        {
            var iq = currentQueryType() == QueryType.IQ;
            // These apply to IQ queries only. The field list is also off while chkAll is checked.
            chkAll.Enabled = txtLimit.Enabled = txtSortField.Enabled = cmbSortOrder.Enabled = txtCacheTime.Enabled = iq;
            cmbFields.Enabled = iq && !chkAll.Checked;
            txtAgg.Enabled = currentQueryType() == QueryType.RENLEFEN;
            button8.Enabled = m_curentPhoneBookEntry != null;
        }

        // state: true when no message is wanted unless there is a new version.
        void checkNewVersion(object state)
        {
            // Any failure, from the download or from parsing the text, is swallowed, even when the
            // check was asked for.
            try
            {
                string latest;
                using (var wc = new WebClient())
                    latest = wc.DownloadString(m_newVersionDownloadBaseUrl + "version.txt").Trim();
                var newer = new Version(latest) > GetType().Assembly.GetName().Version;
                // The message boxes are posted to the form with BeginInvoke, so the check itself
                // can run on any thread.
                BeginInvoke((Action)(() =>
                {
                    if (newer && MessageBox.Show(this, "BraroNex " + latest + " is available. Open the download page?", "New version", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        openDocument(m_newVersionDownloadBaseUrl);
                    else if (!newer && !(bool)state)
                        MessageBox.Show(this, "This is the latest version.", "New version");
                }));
            }
            catch { }
        }

        void logMemoryUsage()
        {
            // GC.GetTotalMemory(false) doesn't force a collection, so the managed figure can
            // include garbage. All three figures are whole KB, rounded down.
            using (var p = Process.GetCurrentProcess())
                logger.lprintf("Memory: working set {0} KB, private {1} KB, managed {2} KB", p.WorkingSet64 / 1024, p.PrivateMemorySize64 / 1024, GC.GetTotalMemory(false) / 1024);
        }

        void removeTab(TabPage tp)
        {
            // A neighbour is selected first: Mono leaves the page that takes the removed one's
            // place hidden.
            if (tabResults.SelectedTab == tp && tabResults.TabPages.Count > 1)
                tabResults.SelectedIndex = tabResults.SelectedIndex == 0 ? 1 : tabResults.SelectedIndex - 1;
            tabResults.TabPages.Remove(tp);
            // The tab control is never left empty: removing the last page adds a fresh one.
            if (tabResults.TabPages.Count == 0)
                addTab();
            else if (m_currentTab == tp)
                m_currentTab = tabResults.SelectedTab;
            // Disposed only after removal. Disposing the page also disposes its child controls.
            tp.Dispose();
        }

        void Form1_LocationSizeChanged(object sender, EventArgs e)
        {
            // Only restored bounds are kept, so a maximized or minimized window doesn't overwrite
            // the size to restore.
            if (WindowState == FormWindowState.Normal)
                m_size = Bounds;
        }

        void grdResult_CellMouseDown(object sender, iGCellMouseDownEventArgs e) { }
        void g_KeyDown(object sender, KeyEventArgs e) { }
        void g_KeyUp(object sender, KeyEventArgs e) { }
    }
}
