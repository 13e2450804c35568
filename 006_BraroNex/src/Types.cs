using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EvteRio.Windows.iGridLib;
using Six.Renlefen.Client1;

namespace BraroNex
{
    /// <summary>
    /// What a result tab holds: its grid, the updater filling it and the query inputs it was run with.
    /// </summary>
    public class TabInfo
    {
        public iGrid grid;
        public RenlefenGridUpdater gridUpdater;
        public PhoneBookEntry entry;
        public string query;
        public string fields;
    }

    /// <summary>
    /// History of texts typed into a combo box, newest first.
    /// </summary>
    [Serializable]
    class PrevTextCollection : List<PrevText>
    {
        public void Add(string value)
        {
            RemoveAll(p => p.Value == value);
            Insert(0, new PrevText { Value = value, TimeStamp = DateTime.Now });
        }
    }

    /// <summary>
    /// A saved query of one query type together with its inputs; also the per-type query settings.
    /// </summary>
    [Serializable]
    public class QueryLibraryEntry
    {
        public string Query;
        public string Fields;
        public string Limit;
        public string SortField;
        public string SortOrder;
        public string Aggregation;
        public string CacheTime;
    }

    /// <summary>
    /// The saved queries of one query type (queries.xml in the work folder).
    /// </summary>
    [Serializable]
    public class QueryLibrary
    {
        public QueryType Type;
        public List<QueryLibraryEntry> Entries = new List<QueryLibraryEntry>();
    }

    [Serializable]
    public class FieldFilters
    {
    }

    public class SearchForm : Form
    {
    }

    /// <summary>
    /// A market-data connection shared by the grid updaters, with its use count and logon state.
    /// </summary>
    internal class Session1
    {
        public RenlefenStreamingClient session;
        public int uses;
        public bool loggedOn;
        public string key;
        public string server;
        public string username;
        public bool ok;
    }
}
