/*
 * Tests the utility library: logger file naming and pruning, settings files, a service app's
 * console mode and daily job, crash dumps, ticket URLs, a single-thread worker, a binary buffer
 * and file helpers. NewDir gives each use its own fresh temporary folder, and NewSettings ties a
 * Settings object to this assembly and points it at a folder and file. Anything that ends or takes
 * over a process is compiled with mcs into a small program, run with mono in its own folder beside
 * a copy of the library, and judged by its combined standard output and error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dranono.Utils4;
using Xunit;

namespace Tests.Utils
{
	public class UtilsTests
	{
		static string NewDir(string name)
		{
			// A GUID folder per call keeps tests and runs apart; name becomes the last path
			// segment.
			string d = Path.Combine(Path.GetTempPath(), "utils-" + Guid.NewGuid().ToString("N"), name);
			Directory.CreateDirectory(d);
			return d;
		}

		// Tied to this assembly, so its types may be stored as serialized values.
		static Settings NewSettings(string dir, string file)
		{
			var s = new Settings(new UtilsTests());
			s.SetPath(dir);
			s.SetFilename(file);
			return s;
		}

		[Fact]
		public void LoggerWritesTheDaysFileAndPrunesByTheConfiguredDays()
		{
			// A folder with capitals: only the file name is lowercased on Unix.
			string dir = NewDir("LogDir");
			// Four old day files in the logger's naming form.
			foreach (string day in new[] { "20200101", "20200102", "20200103", "20200104" })
				File.WriteAllText(Path.Combine(dir, "tt" + day + ".log"), "old\n");
			var s = NewSettings(NewDir("cfg"), "app.config");
			s.SetString("Log", "Directory", dir);
			s.SetString("Log", "Prefix", "TT");
			// Keeps two days of files, besides today's.
			s.SetInt("Log", "Maxdays", 2);

			using (var log = new Logger(s)) {
				log.SetDisplay(false);
				log.lprintf("hello {0}", 42);
				log.flush();
				// The name is the lowercased prefix, today's date as yyyyMMdd, and .log.
				string today = Path.Combine(dir, "tt" + DateTime.Now.ToString("yyyyMMdd") + ".log");
				Assert.Equal(Path.GetFullPath(today), log.Filename);
				Assert.Contains("hello 42", File.ReadAllText(today));
			}
			var left = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToList();
			// After the logger is disposed only the two newest old files are left next to today's
			// file, which sorts after them, three files in all.
			Assert.Equal(new[] { "tt20200103.log", "tt20200104.log" }, left.Take(2));
			Assert.Equal(3, left.Count);
		}

		[Serializable]
		public class Point { public int X; public string Name; }

		[Fact]
		public void SettingsRoundTripThroughTheFile()
		{
			string dir = NewDir("cfg");
			var s = NewSettings(dir, "rt.config");
			// Each Set saves at once while AutoSave is on.
			s.SetString("Main", "Name", "Zürich");
			s.SetInt("Main", "Count", -7);
			s.SetBool("Main", "On", true);
			s.SetSerialized("Main", "Point", new Point { X = 3, Name = "p" });
			// Each set saves the file and reloads the document, which cuts an item off from it after
			// its first value: several values of one item are set with AutoSave off, then saved.
			s.AutoSave = false;
			var item = s.AddCollectionItem("Main", "Server");
			item.SetString("Host", "127.0.0.1");
			item.SetInt("Port", 9000);
			s.AddCollectionItem("Main", "Server").SetString("Host", "localhost");
			// One save writes the item values collected with AutoSave off.
			s.Save();

			// A new Settings on the same file, so every value below comes from disk.
			var r = NewSettings(dir, "rt.config");
			Assert.Equal("Zürich", r.GetString("Main", "Name", ""));
			Assert.Equal(-7, r.GetInt("Main", "Count", 0));
			Assert.True(r.GetBool("Main", "On", false));
			// A missing key gives the default that was passed in.
			Assert.Equal("fallback", r.GetString("Main", "Missing", "fallback"));
			var p = (Point)r.GetSerialized("Main", "Point", null);
			Assert.Equal(3, p.X);
			Assert.Equal("p", p.Name);
			Assert.Equal(2, r.GetCollectionSize("Main", "Server"));
			// Items keep their order: index 0 is the first one added, with port 9000.
			Assert.Equal(9000, r.GetCollectionItem("Main", "Server", 0).GetInt("Port", 0));
			Assert.Equal("localhost", r.GetCollectionItem("Main", "Server", 1).GetString("Host", ""));
		}

		[Fact]
		public void SettingsValueOfAnOutsideTypeIsNotDeserialized()
		{
			var s = NewSettings(NewDir("cfg"), "ser.config");
			// DataSet belongs to System.Data, not to this assembly, so reading it back gives the
			// default instead of the object.
			s.SetSerialized("Main", "Data", new System.Data.DataSet("d"));
			Assert.Equal("none", s.GetSerialized("Main", "Data", "none"));
		}

		[Fact]
		public void SettingsByPathNeedNoEntryAssembly()
		{
			string dir = NewDir("cfg");
			// The path constructor needs no program to tie to; true means the value was stored.
			Assert.True(new Settings(dir, "p.config").SetString("Main", "Name", "x"));
			Assert.Equal("x", new Settings(dir, "p.config").GetString("Main", "Name"));
		}

		[Fact]
		public void SettingsSetReportsAValueThatWasNotStored()
		{
			string dir = NewDir("cfg");
			// A folder that does not exist means nothing can be stored, so false.
			Assert.False(NewSettings(Path.Combine(dir, "missing"), "a.config").SetString("Main", "Name", "x"));
			// Unfinished XML makes the later SetInt report false.
			File.WriteAllText(Path.Combine(dir, "bad.config"), "<settings><Drift>");
			Assert.False(NewSettings(dir, "bad.config").SetInt("Main", "Count", 1));
			// The folder goes away after the file was read, so the save fails.
			string gone = NewDir("gone");
			var s = NewSettings(gone, "g.config");
			s.AutoSave = false;
			Assert.True(s.SetString("Main", "Name", "x"));
			Directory.Delete(gone, true);
			s.AutoSave = true;
			Assert.False(s.SetString("Main", "Name", "y"));
		}

		[Fact]
		public void CheckWellFormedReadsTheProgramsSettingsFile()
		{
			string dir = NewDir("cfg");
			// Without SetFilename the file name is this assembly's name plus .config.
			string file = Path.Combine(dir, Path.GetFileNameWithoutExtension(typeof(UtilsTests).Assembly.Location) + ".config");
			File.WriteAllText(file, "<settings><Drift/></settings>");
			var s = new Settings(new UtilsTests());
			s.SetPath(dir);
			string err;
			Assert.True(s.CheckWellFormed(out err), err);
			Assert.Equal(file, s.GetFullFileName());
		}

		[Fact]
		public void SettingsFindTheDefaultFileBesideTheProgram()
		{
			// A program started in another folder reads name.config beside it; a web app whose
			// folder has no name.config reads name.cfg.
			string output = CompileAndRun("cfgapp", @"using System; using System.IO; using System.Web; using Dranono.Utils4;
class P { static void Main() {
	string dir = AppDomain.CurrentDomain.BaseDirectory;
	File.WriteAllText(Path.Combine(dir, ""cfgapp.config""), ""<settings><Drift><a b='desktop'/></Drift></settings>"");
	File.WriteAllText(Path.Combine(dir, ""cfgapp.cfg""), ""<settings><Drift><a b='web'/></Drift></settings>"");
	Directory.SetCurrentDirectory(Path.GetTempPath());
	Console.WriteLine(new Settings().GetString(""a"", ""b"", ""none""));
	File.Delete(Path.Combine(dir, ""cfgapp.config""));
	HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest(""/"", dir, """", """", TextWriter.Null));
	Console.WriteLine(new Settings().GetString(""a"", ""b"", ""none"")); } }", "-r:System.Web");
			// Both lines have to lead the output, desktop first, then web.
			Assert.StartsWith("desktop\nweb\n", output);
		}

		[Fact]
		public void ServiceAppInConsoleModeRunsTheWorker()
		{
			string output = CompileAndRun("svc", @"using System; using Dranono.Utils4;
class Svc : ServiceApp {
	public Svc() : base(""TestSvc"", ""Test service"", ""A test"", ""ts"", false) { }
	protected override void OnAppInit() { Console.WriteLine(""init""); }
	protected override void OnAppRun() { logger.lprintf(""worker at work""); Console.WriteLine(""run""); }
	protected override void OnAppPause() { }
	protected override void OnAppContinue() { }
	protected override void OnAppDeinit() { Console.WriteLine(""deinit""); Environment.Exit(0); }
	protected override void OnAppCmdChar(char cmd) { }
	protected override void OnAppCmdString(string cmd) { }
	protected override void OnAppIniFileChanged() { }
	static void Main() { new Svc().Start(new string[0]); }
}", "-r:System.ServiceProcess");
			// The worker's log line and console output must fall between init and deinit.
			Assert.Matches("(?s)init.*worker at work.*run.*deinit", output);
		}

		[Fact]
		public void CrashDumpIsWrittenOnAnUnhandledException()
		{
			string output = CompileAndRun("crash", @"class P { static void Main() {
	new Dranono.Utils4.CrashDump(null, ""crash.dmp"");
	throw new System.InvalidOperationException(""boom here""); } }", "");
			Assert.Contains("Unhandled exception - terminating: boom here", output);
			Assert.Contains("boom here", File.ReadAllText(Path.Combine(s_lastDir, "crash.dmp")));
		}

		[Fact]
		public void ServiceAppDailyJobIsNotStartedAgainWhileItRuns()
		{
			// A second tick comes while the first tick's daily job still runs.
			string output = CompileAndRun("daily", @"using System; using System.Reflection; using System.Threading; using Dranono.Utils4;
class Svc : ServiceApp {
	static int runs;
	static ManualResetEvent started = new ManualResetEvent(false), release = new ManualResetEvent(false);
	public Svc() : base(""TestSvc"", ""Test service"", ""A test"", ""ts"", false) { }
	protected override void OnAppDailyService() { if (Interlocked.Increment(ref runs) == 1) { started.Set(); release.WaitOne(5000); } }
	protected override void OnAppInit() { }
	protected override void OnAppRun() { }
	protected override void OnAppPause() { }
	protected override void OnAppContinue() { }
	protected override void OnAppDeinit() { }
	protected override void OnAppCmdChar(char cmd) { }
	protected override void OnAppCmdString(string cmd) { }
	protected override void OnAppIniFileChanged() { }
	static void Main() {
		var s = new Svc();
		s.setDailyServiceTime(0, 0, false);
		var tick = typeof(ServiceApp).GetMethod(""service"", BindingFlags.NonPublic | BindingFlags.Instance);
		var first = new Thread(() => tick.Invoke(s, new object[] { null }));
		first.Start();
		started.WaitOne(5000);
		tick.Invoke(s, new object[] { null });
		release.Set();
		first.Join();
		Console.WriteLine(""daily job runs: "" + runs);
		Environment.Exit(0);
	}
}", "-r:System.ServiceProcess");
			// The second tick arrives while the first still waits on release, and it must not
			// start the daily job, so runs stays 1.
			Assert.Contains("daily job runs: 1", output);
		}

		/// <summary>
		/// Folder of the latest CompileAndRun, so a test can read files the program left there.
		/// </summary>
		static string s_lastDir;

		// Compiles a small program against Dranono.Utils4 and runs it in its own folder (its own
		// process: these jobs end or take over the process they run in).
		static string CompileAndRun(string name, string source, string refs)
		{
			// The library is copied beside the program so mono finds it when the exe runs.
			string dir = s_lastDir = NewDir(name);
			string dll = typeof(CrashDump).Assembly.Location;
			File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)));
			File.WriteAllText(Path.Combine(dir, name + ".cs"), source);
			// The compiler's output is not checked; a failed compile shows up as missing output in
			// the test's asserts.
			Run(dir, "mcs", string.Format("-out:{0}.exe -r:{1} {2} {0}.cs", name, dll, refs));
			return Run(dir, "mono", name + ".exe");
		}

		static string Run(string dir, string file, string args)
		{
			var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
			using (var p = Process.Start(psi)) {
				// Standard error is read asynchronously while standard output is read to its end,
				// so neither pipe can fill and stall the child.
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(60000));
				// Error output is appended after standard output, so the order across the two
				// streams is not kept.
				return output + err.Result;
			}
		}

		[Fact]
		public void TicketUrlIsVerifiedAndATamperedOneRefused()
		{
			string url = new Ticket().GenerateTicket("secret", "http://127.0.0.1/login", "Login", "user=anna", "", false);
			var other = new Ticket { Password = "secret" };
			// VerifyTicket gives 0 for the untouched URL, 2 when its query was changed and 1 for a
			// URL with no ticket data.
			Assert.Equal(0, other.VerifyTicket(url));
			Assert.Equal(2, other.VerifyTicket(url.Replace("user=anna", "user=bert")));
			Assert.Equal(1, other.VerifyTicket("http://127.0.0.1/login?user=anna"));
		}

		[Fact]
		public void SingleThreadWorkerRunsJobsInOrder()
		{
			var order = new List<int>();
			var done = new ManualResetEvent(false);
			using (var w = new SingleThreadWorker()) {
				for (int i = 0; i < 20; i++) {
					// Each job captures its own copy of i.
					int n = i;
					// Sleeps of 0 to 2 ms give jobs of different length; the order must still
					// follow Add.
					w.Add(() => { Thread.Sleep(n % 3); lock (order) order.Add(n); });
				}
				// The overload with a state argument, here null; its job only signals that all
				// jobs before it are done.
				w.Add(o => done.Set(), null);
				Assert.True(done.WaitOne(10000));
			}
			// Checked after dispose: the 20 jobs ran one after another in the order they were
			// added.
			Assert.Equal(Enumerable.Range(0, 20), order);
		}

		[Fact]
		public void SingleThreadWorkerGoesOnAfterAFailingJob()
		{
			string output = CompileAndRun("failjob", @"class P { static void Main() {
	var w = new Dranono.Utils4.SingleThreadWorker();
	var done = new System.Threading.ManualResetEvent(false);
	w.Add(() => { throw new System.InvalidOperationException(""job failed""); });
	w.Add(o => done.Set(), null);
	System.Console.WriteLine(done.WaitOne(5000) ? ""next job ran"" : ""next job lost"");
	w.Dispose(); } }", "");
			Assert.Contains("next job ran", output);
		}

		[Fact]
		public void LegacyBufferRoundTrip()
		{
			var b = new LegacyBuffer();
			var when = new DateTime(2024, 5, 6, 7, 8, 9);
			// Ten values of different types, including an empty string and a multi-byte text.
			b.Add(-5); b.Add(1234567890123L); b.Add((ushort)65000); b.Add(2.5); b.Add(12.34m);
			b.Add(when); b.Add("Zürich"); b.AddString256("Genève"); b.AddString64K(""); b.Add((byte)9);
			var r = new LegacyBuffer(b.GetBytes());
			int i; long l; ushort u; double d; decimal m; DateTime t; string s1, s2, s3; byte by;
			r.Get(out i); r.Get(out l); r.Get(out u); r.Get(out d); r.Get(out m);
			r.Get(out t); r.Get(out s1); r.GetString256(out s2); r.GetString64K(out s3); r.Get(out by);
			Assert.Equal(new object[] { -5, 1234567890123L, (ushort)65000, 2.5, 12.34m, when, "Zürich", "Genève", "", (byte)9 },
				new object[] { i, l, u, d, m, t, s1, s2, s3, by });
			// Reading exactly what was written leaves no bytes behind.
			Assert.True(r.Eof());
		}

		[Fact]
		public void LegacyBufferWithALoggerWorksForACallerWithoutParameters()
		{
			// A logger bound to this object writes into a fresh log folder; its console output is
			// turned off.
			using (var log = new Logger(this, "UtilsTest", "ut", NewDir("log"))) {
				log.SetDisplay(false);
				var b = new LegacyBuffer(log);
				b.Add((byte)9); b.Add(new byte[] { 1, 2 });
				var r = new LegacyBuffer(log, b.GetBytes());
				byte by; byte[] arr;
				// The count 2 gives the length of the byte array to read.
				r.Get(out by); r.Get(out arr, 2);
				Assert.Equal(new object[] { (byte)9, new byte[] { 1, 2 } }, new object[] { by, arr });
			}
		}

		[Fact]
		public void FileUtilsFindsUniqueNamesAndChecksAccess()
		{
			string dir = NewDir("files");
			string a = Path.Combine(dir, "a.txt");
			// A name that is still free comes back unchanged.
			Assert.Equal(a, FileUtils.FindUniqueFileName(a));
			File.WriteAllText(a, "x");
			File.WriteAllText(Path.Combine(dir, "a (1).txt"), "x");
			// a.txt and a (1).txt exist, so the next free name is a (2).txt.
			Assert.Equal(Path.Combine(dir, "a (2).txt"), FileUtils.FindUniqueFileName(a));

			Assert.True(FileUtils.hasFileReadAccess(a));
			Assert.True(FileUtils.hasFileWriteAccess(a));
			// A file that doesn't exist yet is judged by its folder.
			Assert.True(FileUtils.hasFileWriteAccess(Path.Combine(dir, "new.txt")));
		}
	}
}
