/*
 * Writes timestamped text to one log file per day, with optional echo to the console and to an
 * OnLogLine callback, and passes most messages to the SysLog base class through SendMessage. Each
 * constructor records the executable or assembly path and then calls InitLogger. InitLogger picks
 * the text encoding, decides the log directory, prefix and pruning limits, creates the directory
 * and starts a one-minute flush timer. Every logging call goes through Logga under m_Lock. When
 * the date changes, Logga calls NewDay, which closes the current writer, prunes old files and
 * opens the file for the new date. Text is then split into lines and chunks and passed through
 * LogLine to lp.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Reflection;
using System.Diagnostics;

namespace Dranono.Utils4 {
	public class Logger : SysLog, IDisposable {
		/// <summary>
		/// Full path of the file that is currently open; it stays null until the first logged line
		/// makes NewDay open a file.
		/// </summary>
		public string Filename { get { return (m_filename); } }

		/// <summary>
		/// When false, Logga and flush return at once; InitLogger clears it if the log directory
		/// cannot be created.
		/// </summary>
		protected bool				m_enabled;
		protected string			m_prefix;
		protected string			m_workdir;
		/// <summary>
		/// Limits that EraseLogfiles enforces: the number of log files and their total size in
		/// megabytes.
		/// </summary>
		protected int				m_maxLogDays, m_maxLogMB;
		/// <summary>
		/// The year, month and day start at 0 in InitLogger, so the first Logga call always runs
		/// NewDay.
		/// </summary>
		protected int				m_year;
		protected int				m_month;
		protected int				m_day;
		protected bool				m_display;
		protected bool				m_flushLine;
		
		/// <summary>
		/// Chunk length used by LogLine; the LineLength property exposes it plus 10.
		/// </summary>
		private int					MAXLOGLINELENGTH = 500;
		/// <summary>
		/// StreamWriter buffer size; setting BufferSize reopens the current file so the new size
		/// takes effect.
		/// </summary>
		private int					m_bufferSize = 10*1024;

		protected System.Threading.Thread m_thread = null;
		protected StreamWriter m_sw = null;
		private bool m_loggerInitiated = false;
		private System.Text.Encoding m_enc;
		/// <summary>
		/// Guards the writer, the dirty flag and the settings; Logga, flush, Dispose and the
		/// setters lock it, and the flush timer callback runs on another thread.
		/// </summary>
		private object				m_Lock = new object();
		/// <summary>
		/// Selects HH:mm:ss.fff timestamps instead of HH:mm:ss.
		/// </summary>
		private bool				m_ms = false;
		private OnLogLineHandler	m_onLogLine = null;
		/// <summary>
		/// The directory and file name of this path give the default log directory and prefix in
		/// InitLogger.
		/// </summary>
		protected string m_applicationFileName;

		public delegate void OnLogLineHandler(string line);

		/// <summary>
		/// The application name, prefix and directory set here may be replaced by InitLogger, whose
		/// switch on the base class's m_sltype sets m_enabled and m_prefix in every case it
		/// handles.
		/// </summary>
		public Logger(object o, String application, String prefix, String logdir) : base(application, null, SysLogLevel.SEV_WARNING, 514) {
			m_loggerInitiated = false;
			m_thread = null;
			m_applicationFileName = o.GetType().Assembly.Location;
			if (!String.IsNullOrEmpty(application)) {
				m_enabled = true;
			}
			else {
				m_enabled = false;
			}
			m_prefix = "";
			m_workdir = "";
			if (!String.IsNullOrEmpty(prefix)) {
				m_prefix = prefix;
			}
			if (!String.IsNullOrEmpty(logdir)) {
				m_workdir = logdir;
			}
			InitLogger();
		}
		public Logger(String application, String prefix, String logdir) : base(application, null, SysLogLevel.SEV_WARNING, 514) {
			m_loggerInitiated = false;
			m_thread = null;
			// The entry assembly's location is preferred; the main module's file name is used when
			// no entry assembly exists.
			if (Process.GetCurrentProcess().MainModule != null) {
				m_applicationFileName = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
			}
			if (!String.IsNullOrEmpty(application)) {
				m_enabled = true;
			}
			else {
				m_enabled = false;
			}
			m_prefix = "";
			m_workdir = "";
			if (!String.IsNullOrEmpty(prefix)) {
				m_prefix = prefix;
			}
			if (!String.IsNullOrEmpty(logdir)) {
				m_workdir = logdir;
			}
			InitLogger();
		}
		public Logger(object o, Settings s) : base(s) {
			m_loggerInitiated = false;
			m_workdir = "";
			m_applicationFileName = o.GetType().Assembly.Location;
			InitLogger();
		}
		public Logger(Settings s) : base(s) {
			m_loggerInitiated = false;
			m_workdir = "";
			if (Process.GetCurrentProcess().MainModule != null) {
				m_applicationFileName = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
			}
			InitLogger();
		}
		public Logger(object o, String configPath) : base(configPath) {
			m_loggerInitiated = false;
			m_workdir = "";
			m_applicationFileName = o.GetType().Assembly.Location;
			InitLogger();
		}
		public Logger(String configPath) : base(configPath) {
			m_loggerInitiated = false;
			m_workdir = "";
			if (Process.GetCurrentProcess().MainModule != null) {
				m_applicationFileName = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
			}
			InitLogger();
		}
		public Logger() {
			m_loggerInitiated = false;
			m_workdir = "";
			if (Process.GetCurrentProcess().MainModule != null) {
				m_applicationFileName = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
			}
			InitLogger();
		}
		public Logger(object o, String configPath, String configFilename) : base (configPath, configFilename) {
			m_loggerInitiated = false;
			m_workdir = "";
			m_applicationFileName = o.GetType().Assembly.Location;
			InitLogger();
		}
		public Logger(String configPath, String configFilename) : base (configPath, configFilename) {
			m_loggerInitiated = false;
			m_workdir = "";
			if (Process.GetCurrentProcess().MainModule != null) {
				m_applicationFileName = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
			}
			InitLogger();
		}
		/// <summary>
		/// m_loggerInitiated makes this run once; only Dispose clears it.
		/// </summary>
		private void InitLogger() {
			if (m_loggerInitiated) {
				return;
			}
			m_loggerInitiated = true;
			InitSysLog();
			// Linuxissa oletus UTF8, Windowsissa latin-1 tekstitiedostojen kirjoituksessa
			if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
				m_enc = System.Text.Encoding.UTF8;
			}
			else {
				m_enc = System.Text.Encoding.GetEncoding(1252);
			}
			String aname = Path.GetDirectoryName(m_applicationFileName);
			// Kehityksessä ohjelman binäärit yleensä kansioissa Debug/Release.
			// Tässä tapauksessa poikkeama sovelluksen normaalista kansiorakenteesta
			// pidetään paikallisena
			String bn = Path.GetFileName(aname).ToUpper();
			// For example, a binary in ...\app\bin\Debug gives ...\app\bin, and the log directory
			// becomes ...\app\bin\LOG.
			if ((bn.CompareTo("DEBUG") == 0) ||
			    (bn.CompareTo("RELEASE") == 0)) {
				aname = Path.GetDirectoryName(aname);
			}
			aname = Path.Combine(aname, "LOG");
			// Two extensions are stripped, so "name.a.exe" gives "name", and defaultPrefix is then
			// its first two characters, "na".
			String apn = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Path.GetFileName(m_applicationFileName)));
			String defaultPrefix = apn.Length > 2 ? apn.Substring(0, 2) : apn;
			m_maxLogDays = 30;
			m_maxLogMB = 50;
			// Each settings source reads Prefix, Directory, Maxdays and Maxsize from the Log
			// section; NOPARAM keeps the default prefix and the 30-day and 50 MB limits; an empty
			// Directory falls back to aname below.
			switch (m_sltype) {
			case (SysLog.SLTYPE.SETTINGS):
				m_enabled = true;
				if (m_application == "<UNKNOWN>") {
					m_application = apn;
				}
				m_prefix = m_s.GetString("Log", "Prefix", defaultPrefix);
				m_workdir = m_s.GetString("Log", "Directory", "");
				SetMaxSize(m_s.GetInt("Log", "Maxdays", 30), m_s.GetInt("Log", "Maxsize", 50));
				break;
			case (SysLog.SLTYPE.PATH):
				m_enabled = true;
				Settings s = new Settings(m_path);
				if (m_application == "<UNKNOWN>") {
					m_application = apn;
				}
				m_prefix = s.GetString("Log", "Prefix", defaultPrefix);
				m_workdir = s.GetString("Log", "Directory", "");
				SetMaxSize(s.GetInt("Log", "Maxdays", 30), s.GetInt("Log", "Maxsize", 50));
				break;
			case (SysLog.SLTYPE.PATHFILE):
				m_enabled = true;
				s = new Settings(m_path, m_fileName);
				if (m_application == "<UNKNOWN>") {
					m_application = apn;
				}
				m_prefix = s.GetString("Log", "Prefix", defaultPrefix);
				m_workdir = s.GetString("Log", "Directory", "");
				SetMaxSize(s.GetInt("Log", "Maxdays", 30), s.GetInt("Log", "Maxsize", 50));
				break;
			case (SysLog.SLTYPE.NOPARAM):
				m_enabled = true;
				if ((m_application == null) || (m_application == "<UNKNOWN>")) {
					m_application = apn;
				}
				m_prefix = defaultPrefix;
				break;
			}
			// Backslashes become slashes on Unix; only file names are lowercased there.
			if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
				m_workdir = m_workdir.Replace("\\", "/");
			}
			if (m_workdir == "") {
				m_workdir = aname;
			}
			// On failure the method returns before the timer is created, so m_flushTimer stays
			// null and m_sw is never opened.
			try {
				Directory.CreateDirectory(m_workdir);
			}
			catch (Exception) {
				m_enabled = false;
				return;
			}
			m_sw = null;
			m_flushLine = false;
			m_year = 0;
			m_month = 0;
			m_day = 0;
			m_display = true;
			// The callback fires at once and then every 60000 ms on a timer thread, so buffered
			// lines reach disk within about a minute without SetFlush.
			m_flushTimer = new System.Threading.Timer(flusha, null, 0, 1000*60);
		}

		public void Close()
		{
			Dispose(true);
		}
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// The timer is disposed before the writer is closed so that no later timer callback
		/// reaches the writer. m_enabled is left as it is, so later calls still echo to the console
		/// but write no file until a date change makes NewDay open one.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			GC.SuppressFinalize(this);
			if (m_loggerInitiated) {
				if (m_flushTimer != null) {
					m_flushTimer.Dispose();
					m_flushTimer = null;
				}
				lock (m_Lock) {
					try {
						if (m_sw != null) {
							m_sw.Close();
						}
					}
					catch (Exception) {} // Do nothing
					m_sw = null;
				}
				m_loggerInitiated = false;
			}
		}

		~Logger() {
			Dispose(false);
		}

		private void flusha(Object o) {
			flush();
		}
		private System.Threading.Timer m_flushTimer;
		/// <summary>
		/// Set by lp after each written line; cleared by flush and NewDay so flush writes only when
		/// there is something pending.
		/// </summary>
		private bool m_dirty = false;
		private string m_filename;

		/// <summary>
		/// Flushes both the StreamWriter and its underlying file stream.
		/// </summary>
		public void flush() {
			lock (m_Lock) {
				if (!m_enabled) {
					return;
				}
				if (m_sw != null) {
					if (m_dirty) {
						m_dirty = false;
						m_sw.Flush();
						m_sw.BaseStream.Flush();
					}
				}
			}
		}

		/// <summary>
		/// File names end in yyyyMMdd, so the sorted list puts the oldest files of this prefix
		/// first. Files are deleted from the front while the count exceeds m_maxLogDays or the
		/// total exceeds m_maxLogMB MiB, and the last file always stays. For example, with 32
		/// files, a limit of 30 and the size within its limit, the two oldest are removed.
		/// </summary>
		protected void EraseLogfiles() {
			String filter = string.Format("{0}*.LOG", m_prefix);
			// UNIX-tiedostosysteemit osaavat eron case-sensitivismille, coden
			// oletus on aina lowercase
			if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
				filter = filter.ToLower();
			}
			string[] tiedostot = System.IO.Directory.GetFiles(m_workdir, filter);
			Array.Sort(tiedostot);
			int logfilecount = tiedostot.Length;
			FileInfoStruct[] fia = new FileInfoStruct[tiedostot.Length];
			int idx = 0;
			long totalSize = 0;
			foreach (string s in tiedostot) {
				System.IO.FileInfo fi = new System.IO.FileInfo(s);
				fia[idx] = new FileInfoStruct();
				fia[idx].FileName = s;
				fia[idx].FileSize = fi.Length;
				totalSize += fi.Length;
				idx++;
			}
			// Poistetaan file-FIFO:n mukaan kunnes päivien määrä ja lokin
			// koko ovat rajoissa
			// Ei poisteta viimeisintä: se on yleensä tämän päivän loki
			// eikä jatkuvasti kirjoitettuna se voi olla poistoehdokkaana
			foreach (FileInfoStruct fis in fia) {
				if (((logfilecount <= m_maxLogDays) &&
				    (totalSize <= m_maxLogMB*1024*1024)) ||
				    (logfilecount <= 1)) {
					break;
				}
				File.Delete(fis.FileName);
				logfilecount--;
				totalSize -= fis.FileSize;
			}
		}

		/// <summary>
		/// Runs under m_Lock, from Logga or BufferSize. Pruning happens before the new file is
		/// created, so the new day's file is not counted. The name is the prefix followed by the
		/// eight-digit year, month and day and .LOG; an existing file is appended to.
		/// </summary>
		protected void NewDay(DateTime n) {
			if (m_sw != null) {
				m_sw.Close();
				m_sw = null;
				m_dirty = false;
			}
			EraseLogfiles();
			String filename = string.Format("{0}{1}.LOG", m_prefix, n.ToString("yyyyMMdd"));
			// Tiedostot lowercasessa UNIX-käyttöjärjestelmissä
			if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
				filename = filename.ToLower();
			}
			String uniqueFile = Path.Combine(m_workdir, filename);
			try {
				if (File.Exists(uniqueFile)) {
					m_sw = new StreamWriter(uniqueFile, true, m_enc, m_bufferSize);
				}
				else {
					m_sw = new StreamWriter(uniqueFile, false, m_enc, m_bufferSize);
				}
				m_filename = Path.GetFullPath(uniqueFile);
			}
			catch (Exception) {
				try {
					uniqueFile = FileUtils.FindUniqueFileName(Path.Combine(m_workdir, filename));
					m_sw = new StreamWriter(uniqueFile, true, m_enc, m_bufferSize);
					m_filename = Path.GetFullPath(uniqueFile);
				}
				catch (Exception e) {
					SendMessage(SysLogLevel.SEV_CRITICAL, string.Format("Error opening log file '{0}' - logging disabled: {1}", uniqueFile, e.Message));
					m_sw = null;
				}
			}
		}

		/// <summary>
		/// The new limits take effect at the next pruning in NewDay.
		/// </summary>
		public void SetMaxSize(int maxLogDays, int maxLogMB) {
			lock (m_Lock) {
				m_maxLogDays = maxLogDays;
				m_maxLogMB = maxLogMB;
			}
		}
		
		public void ChangeSyslogSettings(String server, SysLogLevel level, int port) {
			if (!m_enabled) {
				return;
			}
			lock (m_Lock) {
				ChangeSettings(server, level, port);
			}
		}
		public void SetDisplay(bool d) {
			lock (m_Lock) {
				m_display = d;
			}
		}
		public void SetFlush(bool f) {
			lock (m_Lock) {
				m_flushLine = f;
			}
		}

		/// <summary>
		/// The callback receives only screen lines, and its exceptions are swallowed so a failing
		/// handler cannot break logging.
		/// </summary>
		protected void lp(bool file, bool screen, string st, string s) {
			if ((m_display) & screen) {
				Console.WriteLine("{0} {1}", st, s);
			}
			if (file) {
				if (m_sw != null) {
					m_sw.WriteLine("{0} {1}", st, s);
					m_dirty = true;
					if (m_flushLine) {
						flush();
					}
				}
			}
			try {
				if (m_onLogLine != null & screen) {
					m_onLogLine(string.Format("{0} {1}", st, s));
				}
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// With a chunk length of 500, a 1200-character line is written as 500, 500 and 200
		/// characters. Only the first chunk gets the timestamp; the others get eight spaces, the
		/// width of HH:mm:ss.
		/// </summary>
		protected void LogLine(bool file, bool screen, System.DateTime n, string text) {
			string ls;
			bool stringNotConverted = true;
			string st;
			if (m_ms) {
				st = n.ToString("HH:mm:ss.fff");
			}
			else {
				st = n.ToString("HH:mm:ss");
			}
			int len = text.Length;
			while (len > MAXLOGLINELENGTH) {
				ls = text.Substring(0, MAXLOGLINELENGTH);
				lp(file, screen, (stringNotConverted ? st : "        "), ls);
				stringNotConverted = false;
				text = text.Substring(MAXLOGLINELENGTH);
				len = text.Length;
			}
			lp(file, screen, (stringNotConverted ? st : "        "), text);
		}

		/// <summary>
		/// The text is split on '\n' (10): "a\nb" logs "a" and then "b". A trailing newline adds no
		/// empty line, and empty text logs nothing. A '\r' stays in the line. The whole message is
		/// written under one lock with one timestamp.
		/// </summary>
		protected void Logga(bool file, bool screen, string text) {
			lock (m_Lock) {
				if (!m_enabled) {
					return;
				}
				string s;
				int i;
				int tlen;
				int spos;
				DateTime n = DateTime.Now;
				if (n.Year != m_year || n.Month != m_month || n.Day != m_day) {
					m_year = n.Year;
					m_month = n.Month;
					m_day = n.Day;
					NewDay(n);
				}
				tlen = text.Length;
				spos = 0;
				for (i = 0; i < tlen; i++) {
					if (text[i] == 10) {
						s = text.Substring(spos, i - spos);
						LogLine(file, screen, n, s);
						spos = i + 1;
					}
					else if (i == tlen - 1) {
						s = text.Substring(spos, tlen - spos);
						LogLine(file, screen, n, s);
					}
				}
			}
		}

		/// <summary>
		/// The lprintf overloads write to the file and the console and send to syslog, at
		/// SEV_INFORMATIONAL when no level is given.
		/// </summary>
		public void lprintf(SysLogLevel level, string spec, params object[] p) {
			string s = string.Format(spec, p);
			Logga(true, true, s);
			SendMessage(level, s);
		}
		public void lprintf(SysLogLevel level, object text) {
			Logga(true, true, text.ToString());
			SendMessage(level, text.ToString());
		}
		public void lprintf(string spec, params object[] p) {
			string s = string.Format(spec, p);
			Logga(true, true, s);
			SendMessage(SysLogLevel.SEV_INFORMATIONAL, s);
		}
		public void lprintf(object text) {
			Logga(true, true, text.ToString());
			SendMessage(SysLogLevel.SEV_INFORMATIONAL, text.ToString());
		}
		public void lprintf(string text) {
			Logga(true, true, text);
			SendMessage(SysLogLevel.SEV_INFORMATIONAL, text.ToString());
		}

		/// <summary>
		/// The dprintf overloads write to the file only, with no console or callback; only the
		/// overloads with a level also call SendMessage.
		/// </summary>
		public void dprintf(string spec, params object[] p) {
			string s = string.Format(spec, p);
			Logga(true, false, s);
		}
		public void dprintf(object text) {
			Logga(true, false, text.ToString());
		}
		public void dprintf(SysLogLevel level, string spec, params object[] p) {
			string s = string.Format(spec, p);
			Logga(true, false, s);
			SendMessage(level, s);
		}
		public void dprintf(SysLogLevel level, object text) {
			Logga(true, false, text.ToString());
			SendMessage(level, text.ToString());
		}

		/// <summary>
		/// The "!! " marker goes only to the file and the console; the line is flushed at once and
		/// syslog receives the text without the marker.
		/// </summary>
		public void eprintf(SysLogLevel level, string text) {
			Logga(true, true, "!! " + text);
			flush();
			SendMessage(level, text);
		}
		public void eprintf(SysLogLevel level, string spec, params object[] p) {
			string s = string.Format(spec, p);
			Logga(true, true, "!! " + s);
			flush();
			SendMessage(level, s);
		}

		/// <summary>
		/// Rows go out through dprintf with a level, so each row is written to the file and also
		/// passed to SendMessage.
		/// </summary>
		public void hexdump(byte[] data) {
			hexdump(SysLogLevel.SEV_DEBUG, data);
		}
		public void hexdump(SysLogLevel level, byte[] data) {
			hexdump(level, data, data.Length);
		}
		/// <summary>
		/// Each row holds a four-digit hex offset, 16 hex bytes with '-' after the eighth, and a
		/// text column where bytes below 32 or above 167 show as '.'. For example, bytes 41 42 0A
		/// give "0000 41 42 0A", then 13 blanks of three spaces, then " AB.".
		/// </summary>
		public void hexdump(SysLogLevel level, byte[] data, int len) {
			int c = 0;
			int p = 0;
			string s = "";
			string l = "";
			if (len == 0) {
				return;
			}
			for (int i = 0; i < len; i++) {
				if (c == 16) {
					dprintf(level, "{0} {1}", s, l);
					c = 0;
				}
				if (c == 0) {
					s = string.Format("{0,4:X}", p).Replace(" ", "0") + " ";
					p += 16;
					l = "";
				}
				s += string.Format("{0,2:X}", data[i]).Replace(" ", "0");
				if (c == 7) {
					s += "-";
				}
				else {
					s += " ";
				}
				if ((data[i] < 32) || (data[i] > 167)) {
					l += ".";
				}
				else {
					l += ((char)data[i]).ToString();
				}
				c++;
			}
			for (int i = c; i < 16; i++) {
				s += "   ";
			}
			dprintf(level, "{0} {1}", s, l);
		}
		
		/// <summary>
		/// Reads from the stream's current position, up to int.MaxValue bytes. Closing the
		/// BinaryReader also closes the stream passed in.
		/// </summary>
		public void hexdump(SysLogLevel level, System.IO.Stream s) {
			int length;
			if (s.Length > int.MaxValue) {
				length = int.MaxValue;
			}
			else {
				length = (int)s.Length;
			}
			hexdump(level, s, length);
		}
		public void hexdump(SysLogLevel level, System.IO.Stream s, int length) {
			BinaryReader br = new BinaryReader(s);
			byte[] b = br.ReadBytes(length);
			hexdump(level, b);
			br.Close();
		}

		/// <summary>
		/// Only the first table is dumped. Each row shows its index and its non-null columns, with
		/// strings and DateTimes in quotes.
		/// </summary>
		public void dumpDs(System.Data.DataSet ds) {
			int row = 0;
			dprintf(" ---- dumprs, rows: {0}", ds.Tables[0].Rows.Count);
			StringBuilder sb = new StringBuilder();
			foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
			{
				sb.AppendFormat("{0}:{1} ", dc.ColumnName, dc.DataType);
			}
			dprintf((object)sb.ToString());
			dprintf(" --");
			foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
			{
				sb = new StringBuilder();
				sb.AppendFormat("{0}.", row);
				foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
				{
					if (!dr.IsNull(dc.ColumnName)) {
						if ((dr[dc.ColumnName].GetType() == typeof(String)) ||
						    (dr[dc.ColumnName].GetType() == typeof(DateTime))) {
							sb.AppendFormat(" {0}='{1}'", dc.ColumnName, dr[dc.ColumnName]);
						}
						else {
							sb.AppendFormat(" {0}={1}", dc.ColumnName, dr[dc.ColumnName]);
						}
					}
				}
				dprintf((object)sb.ToString());
				row++;
			}
			dprintf(" ---- dumprs");
		}
		
		public string SysLogServer {
			get { return Server; }
			// Unlike ChangeSyslogSettings, this setter neither takes m_Lock nor checks m_enabled.
			set {
				ChangeSettings(value, Level, Port);
			}
		}

		public Boolean Ms {
			get { return m_ms; }
			set { m_ms = value; }
		}

		public OnLogLineHandler OnLogLine {
			set { m_onLogLine = value; }
		}
		
		/// <summary>
		/// The value is the chunk length plus 10, and values outside 40 to 5000 throw. Setting 100
		/// gives chunks of 90 characters.
		/// </summary>
		public int LineLength {
			get { return MAXLOGLINELENGTH+10; }
			set {
				if ((value < 40) || (value > 5000)) {
					throw new NotSupportedException();
				}
				MAXLOGLINELENGTH = value-10;
			}
		}
		
		public int MaxLogDays { get { return m_maxLogDays; } }
		public int MaxLogSize { get { return m_maxLogMB; } }
		/// <summary>
		/// Once initialized, NewDay reopens today's file with the new buffer size, and this also
		/// runs pruning.
		/// </summary>
		public int BufferSize {
			get { return m_bufferSize; }
			set {
				lock (m_Lock) {
					m_bufferSize = value;
					if (m_loggerInitiated) {
						NewDay(DateTime.Now);
					}
				}
			}
		}
	}
}
