// Stand-in for the market-data server's content: logins, tables, updates and news items, read
// from plain text files in a data folder.
//
// Data folder layout (UTF-8 text, fields separated by TAB, lines starting with # ignored):
//   users.txt             one login per line:  user<TAB>password
//   <prl path>.tbl        a table, found by the prl path, e.g. snapshot/rt/stock/all.tbl
//                         field<TAB>Name<TAB>Type<TAB>flags<TAB>length
//                             Type: Bool UInt8 UInt16 UInt32 Int16 Int32 Decimal String Timestamp
//                                   Symbol Link Time Date DictionaryString
//                             flags: "key", "hidden", "key,hidden" or "-"
//                         row<TAB>recordId<TAB>value of each field in field order (empty = null)
//                             Timestamp yyyy-MM-ddTHH:mm:ss[.fff] (local), Date yyyy-MM-dd,
//                             Time HH:mm:ss[.fff], Decimal/ints invariant, Bool 0/1,
//                             Symbol comma-separated
//   <prl path>.upd        updates played to each subscriber of the table, in order, once:
//                         wait<TAB>ms                 pause
//                         new<TAB>recordId<TAB>values as in a row
//                         change<TAB>recordId<TAB>Name=value<TAB>...
//                         delete<TAB>recordId
//                         reload                      clear and send the whole table again
//   <prl path>.xml        a news item (NewsML), served as text or XML
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace RenlefenServer
{
    public class FieldDef
    {
        public string Name;
        public int Type;
        public bool Key;
        public bool Hidden;
        public int Length;
    }

    public class Table
    {
        public List<FieldDef> Fields = new List<FieldDef>();
        public SortedDictionary<uint, object[]> Rows = new SortedDictionary<uint, object[]>();
    }

    public class DataStore
    {
        public static readonly string[] TypeNames =
        {
            "Bool", "UInt8", "UInt16", "UInt32", "Int16", "Int32", "Decimal", "String", "Timestamp",
            "Symbol", "Link", "Time", "Date", "DictionaryString"
        };

        private readonly string m_dir;

        public DataStore(string dir)
        {
            m_dir = dir;
        }

        private static IEnumerable<string[]> lines(string file)
        {
            foreach (var line in File.ReadAllLines(file))
            {
                var l = line.TrimEnd('\r');
                if (l.Length == 0 || l.StartsWith("#"))
                    continue;
                yield return l.Split('\t');
            }
        }

        public bool CheckLogin(string user, Func<string, bool> passwordMatches)
        {
            var file = Path.Combine(m_dir, "users.txt");
            if (!File.Exists(file))
                return false;
            return lines(file).Any(l => l.Length >= 2 && l[0] == user && passwordMatches(l[1]));
        }

        /// <summary>
        /// File for a prl path (query after '?' dropped) with the given extension, or null.
        /// </summary>
        public string FileFor(string prl, string ext)
        {
            var path = prl;
            var q = path.IndexOf('?');
            if (q != -1)
                path = path.Substring(0, q);
            path = path.Trim('/');
            if (path.Length == 0 || path.Split('/').Any(p => p == ".." || p.Length == 0))
                return null;
            var file = Path.Combine(m_dir, path.Replace('/', Path.DirectorySeparatorChar) + ext);
            return File.Exists(file) ? file : null;
        }

        public Table LoadTable(string prl)
        {
            var file = FileFor(prl, ".tbl");
            if (file == null)
                return null;
            var t = new Table();
            foreach (var l in lines(file))
            {
                if (l[0] == "field")
                {
                    var flags = l.Length > 3 ? l[3] : "-";
                    t.Fields.Add(new FieldDef
                    {
                        Name = l[1],
                        Type = Array.IndexOf(TypeNames, l[2]) == -1 ? 7 : Array.IndexOf(TypeNames, l[2]),
                        Key = flags.Contains("key"),
                        Hidden = flags.Contains("hidden"),
                        Length = l.Length > 4 ? int.Parse(l[4]) : 0
                    });
                }
                else if (l[0] == "row")
                {
                    t.Rows[uint.Parse(l[1])] = ParseRow(t, l, 2);
                }
            }
            return t;
        }

        public object[] ParseRow(Table t, string[] l, int first)
        {
            var row = new object[t.Fields.Count];
            for (var i = 0; i < row.Length && first + i < l.Length; i++)
                row[i] = Parse(t.Fields[i], l[first + i]);
            return row;
        }

        public List<string[]> LoadUpdates(string prl)
        {
            var file = FileFor(prl, ".upd");
            return file == null ? new List<string[]>() : lines(file).ToList();
        }

        public string LoadNews(string prl)
        {
            var file = FileFor(prl, ".xml");
            return file == null ? null : File.ReadAllText(file);
        }

        /// <summary>
        /// A news item as plain text: headline, an empty line, then the body.
        /// </summary>
        public static string NewsText(string xmlText)
        {
            var xml = new XmlDocument();
            xml.LoadXml(xmlText);
            var head = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/NewsLines/HeadLine");
            var body = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/ContentItem/DataContent/body/body.content");
            return (head == null ? "" : head.InnerText) + "\r\n\r\n" + (body == null ? "" : body.InnerText);
        }

        public static object Parse(FieldDef f, string s)
        {
            if (s.Length == 0)
                return null;
            var ci = CultureInfo.InvariantCulture;
            switch (TypeNames[f.Type])
            {
                case "Bool": return s == "1" || s.ToLower() == "true";
                case "UInt8":
                case "UInt16":
                case "UInt32":
                case "Int16":
                case "Int32": return long.Parse(s, ci);
                case "Decimal": return decimal.Parse(s, ci);
                case "Timestamp": return DateTime.Parse(s, ci, DateTimeStyles.AssumeLocal);
                case "Date": return DateTime.ParseExact(s, "yyyy-MM-dd", ci);
                case "Time": return DateTime.Today + TimeSpan.Parse(s, ci);
                case "Symbol": return s.Split(',');
                default: return s;
            }
        }
    }
}
