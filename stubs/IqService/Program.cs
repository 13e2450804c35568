// Stands in for the IQ web service that Six.Utils.IQ.SIXIQ talks to: its ticket (login) service and its
// query service, on 127.0.0.1, answering from a tab-separated data file.
//
// Start:  mono IqService.exe [port [datafile [settingsfile]]]
//         (defaults: 8087, iqdata.tsv and IqService.ini beside the exe)
// URLs for SIXIQ: ticket URL http://127.0.0.1:PORT/passport, IQ URL http://127.0.0.1:PORT/sixiq
//
// Ticket: GET /passport?action=get-ticket&username=U&password=P
//         -> GetTicketHTTPResponse, code 200 with a ticket, 401 for a wrong user or password.
// Query:  GET /sixiq/act?query=Q&ticket=T&fields=F[&limit=N][&sortfield=S][&sortorder=asc|desc]
//         -> <SixIqResult><table><status><code/><message/></status><row F1=".." .../>...</table></SixIqResult>
//         Always HTTP 200 with the real status inside: 403 for an unknown or expired ticket,
//         400 with a message for a bad query.
// Query form: terms separated by spaces, a row must match all of them. "Field:value" matches rows whose
//         Field equals value, "value" alone matches rows where any field equals it; case is ignored and
//         * stands for any run of characters.
// fields: field names of the data file separated by commas; "*" or empty means all fields.
// Sorting compares numbers as numbers and everything else as text; empty values come first.
// Data file: header row of field names, then one row per record, tab-separated, empty = no value.
// Settings file: key=value lines, # starts a comment: user=name:password (one per user), ticketminutes=N.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace IqService
{
	public class IqServer : IDisposable
	{
		const string TicketNs = "http://services.six.se/schemas/passport/GetTicketHTTPResponse";

		private readonly string[] m_header;
		private readonly List<string[]> m_rows = new List<string[]>();
		private readonly Dictionary<string, string> m_users = new Dictionary<string, string>();
		private readonly Dictionary<string, DateTime> m_tickets = new Dictionary<string, DateTime>();
		private HttpListener m_listener;
		private Thread m_thread;

		/// <summary>How long a new ticket holds (setting ticketminutes).</summary>
		public TimeSpan TicketLifetime = TimeSpan.FromHours(8);

		public IqServer(string dataFile, string settingsFile) {
			var lines = File.ReadAllLines(dataFile).Where(l => l.Length > 0).ToList();
			m_header = lines[0].Split('\t');
			foreach (var line in lines.Skip(1)) {
				var row = line.Split('\t');
				Array.Resize(ref row, m_header.Length);
				m_rows.Add(row.Select(v => v ?? "").ToArray());
			}
			foreach (var line in File.ReadAllLines(settingsFile)) {
				var l = line.Trim();
				int eq = l.IndexOf('=');
				if (l.StartsWith("#") || eq < 0)
					continue;
				var key = l.Substring(0, eq).Trim().ToLowerInvariant();
				var value = l.Substring(eq + 1).Trim();
				if (key == "user" && value.Contains(":"))
					m_users[value.Substring(0, value.IndexOf(':'))] = value.Substring(value.IndexOf(':') + 1);
				else if (key == "ticketminutes")
					TicketLifetime = TimeSpan.FromMinutes(double.Parse(value, CultureInfo.InvariantCulture));
			}
		}

		public void Start(int port) {
			m_listener = new HttpListener();
			m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			m_listener.Start();
			m_thread = new Thread(() => {
				while (true) {
					HttpListenerContext ctx;
					try { ctx = m_listener.GetContext(); } catch { return; }
					try { handle(ctx); } catch (Exception ex) { Console.Error.WriteLine(ex); }
				}
			}) { IsBackground = true };
			m_thread.Start();
		}

		public void Dispose() {
			if (m_listener != null)
				m_listener.Close();
		}

		private void handle(HttpListenerContext ctx) {
			var args = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
			var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
			byte[] body;
			if (path.EndsWith("/passport"))
				body = ticket(args);
			else if (path.EndsWith("/act"))
				body = query(args);
			else {
				ctx.Response.StatusCode = 404;
				body = Encoding.UTF8.GetBytes("Not found: use /passport or /sixiq/act\n");
			}
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		private byte[] ticket(System.Collections.Specialized.NameValueCollection args) {
			string password, ticket = null, message = "OK";
			int code = 200;
			if (args["action"] != "get-ticket") {
				code = 400;
				message = "Unknown action";
			} else if (args["username"] == null || !m_users.TryGetValue(args["username"], out password) || password != args["password"]) {
				code = 401;
				message = "Invalid username or password";
			} else {
				ticket = Guid.NewGuid().ToString("N").ToUpperInvariant();
				lock (m_tickets)
					m_tickets[ticket] = DateTime.Now + TicketLifetime;
			}
			return xml(w => {
				w.WriteStartElement("GetTicketHTTPResponse", TicketNs);
				w.WriteStartElement("status", TicketNs);
				w.WriteElementString("code", TicketNs, code.ToString());
				w.WriteElementString("description", TicketNs, message);
				w.WriteEndElement();
				if (ticket != null)
					w.WriteElementString("ticket", TicketNs, ticket);
				w.WriteEndElement();
			});
		}

		private byte[] query(System.Collections.Specialized.NameValueCollection args) {
			DateTime validTo;
			bool valid;
			lock (m_tickets)
				valid = args["ticket"] != null && m_tickets.TryGetValue(args["ticket"], out validTo) && DateTime.Now < validTo;
			if (!valid)
				return result(403, "Ticket unknown or expired", null, null);

			string error = null;
			IEnumerable<string[]> rows = m_rows;
			var terms = (args["query"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (terms.Length == 0)
				error = "Empty query";
			foreach (var term in terms) {
				int colon = term.IndexOf(':');
				int col = colon < 0 ? -1 : Array.IndexOf(m_header, term.Substring(0, colon));
				if (colon >= 0 && col < 0)
					error = "Unknown field in query: " + term.Substring(0, colon);
				var re = new Regex("^" + Regex.Escape(term.Substring(colon + 1)).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
				rows = rows.Where(r => col < 0 ? r.Any(v => re.IsMatch(v)) : re.IsMatch(r[col])).ToList();
			}

			var fieldList = (args["fields"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();
			if (fieldList.Count == 0 || fieldList.SequenceEqual(new[] { "*" }))
				fieldList = m_header.ToList();
			var cols = fieldList.Select(f => Array.IndexOf(m_header, f)).ToArray();
			if (cols.Contains(-1))
				error = "Unknown field: " + fieldList[Array.IndexOf(cols, -1)];

			var sortField = args["sortfield"];
			if (!string.IsNullOrEmpty(sortField)) {
				int sc = Array.IndexOf(m_header, sortField);
				var order = (args["sortorder"] ?? "asc").ToLowerInvariant();
				if (sc < 0)
					error = "Unknown sort field: " + sortField;
				else if (order != "asc" && order != "desc")
					error = "Sort order must be asc or desc: " + order;
				else
					rows = order == "asc" ? rows.OrderBy(r => r[sc], ValueComparer.Instance) : rows.OrderByDescending(r => r[sc], ValueComparer.Instance);
			}

			int limit = 0;
			if (args["limit"] != null && (!int.TryParse(args["limit"], out limit) || limit < 0))
				error = "Bad limit: " + args["limit"];
			if (limit > 0)
				rows = rows.Take(limit);
			if (error != null)
				return result(400, error, null, null);
			return result(200, "OK", fieldList, rows.Select(r => cols.Select(c => r[c]).ToArray()));
		}

		private byte[] result(int code, string message, List<string> fields, IEnumerable<string[]> rows) {
			return xml(w => {
				w.WriteStartElement("SixIqResult");
				w.WriteStartElement("table");
				w.WriteStartElement("status");
				w.WriteElementString("code", code.ToString());
				w.WriteElementString("message", message);
				w.WriteEndElement();
				if (rows != null)
					foreach (var row in rows) {
						w.WriteStartElement("row");
						for (int i = 0; i < fields.Count; i++)
							w.WriteAttributeString(fields[i], row[i]);
						w.WriteEndElement();
					}
				w.WriteEndElement();
				w.WriteEndElement();
			});
		}

		private static byte[] xml(Action<XmlWriter> write) {
			var ms = new MemoryStream();
			using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) {
				w.WriteStartDocument();
				write(w);
			}
			return ms.ToArray();
		}

		/// <summary>Empty first, then numbers as numbers, then text.</summary>
		private class ValueComparer : IComparer<string> {
			public static readonly ValueComparer Instance = new ValueComparer();
			public int Compare(string a, string b) {
				double x, y;
				if (a.Length == 0 || b.Length == 0)
					return (b.Length == 0 ? 1 : 0) - (a.Length == 0 ? 1 : 0);
				if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
				    double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
					return x.CompareTo(y);
				return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
			}
		}

		public static void Main(string[] args) {
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			int port = args.Length > 0 ? int.Parse(args[0]) : 8087;
			var server = new IqServer(args.Length > 1 ? args[1] : Path.Combine(dir, "iqdata.tsv"),
			                          args.Length > 2 ? args[2] : Path.Combine(dir, "IqService.ini"));
			server.Start(port);
			Console.WriteLine("IqService on http://127.0.0.1:{0}/ (ticket URL http://127.0.0.1:{0}/passport, IQ URL http://127.0.0.1:{0}/sixiq)", port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
