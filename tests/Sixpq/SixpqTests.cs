/*
 * Runs the command-line query tool as a separate mono process against an in-process market-data
 * server on a plain and a compressed loopback port, and checks the lines it prints. Sixpq starts
 * the exe from the test folder, reads all of its standard output, waits up to 60 s and splits the
 * output into lines. The tests cover tab-separated tables for three address forms, field selection
 * and order, dropping the header, null marks, an empty first value, the syntax message and a wrong
 * password.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.Sixpq
{
	/// <summary>
	/// sixpq run as a user runs it (mono sixpq.exe ...) against the market-data server stand-in.
	/// </summary>
	public class SixpqTests : IDisposable
	{
		const string Index = "/snapshot/rt/index/all";
		readonly RenlefenServer.Server m_server;
		readonly int m_port, m_cport;

		public SixpqTests()
		{
			string dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(RenlefenServer.Server).Assembly.CodeBase).LocalPath), "renlefen-data");
			m_server = new RenlefenServer.Server(dir);
			m_port = m_server.Start(0, false);
			m_cport = m_server.Start(0, true);
		}

		public void Dispose()
		{
			m_server.Stop();
		}

		static string[] Sixpq(params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sixpq.exe");
			// Only the exe path is quoted; the other arguments are joined with spaces as they are,
			// so none of them may contain a space.
			var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var p = Process.Start(psi)) {
				// Output is read to its end before WaitForExit, so a full pipe cannot stall the
				// child.
				string output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(60000));
				// Trailing newlines are trimmed first, so "a\nb\n" gives two lines with no empty
				// one at the end.
				return output.TrimEnd('\n').Split('\n');
			}
		}

		[Fact]
		public void QueriesPrintTheTableTabSeparated()
		{
			// V2 on the plain port, V1 uncompressed, and V1 on the compressed port with ",c".
			foreach (string address in new[] { "v2:127.0.0.1:" + m_port, "v1:127.0.0.1:" + m_port + ",u", "v1:127.0.0.1:" + m_cport + ",c" }) {
				var lines = Sixpq(address, "demo", "demo", Index);
				Assert.Equal("Id\tName\tLast\tChange\tTime", lines[0]);
				Assert.StartsWith("SMI\tSwiss Market Index\t12011.35\t", lines[1]);
				// A header and the two index rows.
				Assert.Equal(3, lines.Length);
			}
		}

		[Fact]
		public void FieldsPickAndOrderColumnsAndHeadersCanBeDropped()
		{
			// Columns follow the -f order, the unknown name Nope yields no column, and -h drops
			// the header.
			var lines = Sixpq("-f", "Last,Nope,Id", "-h", "v2:127.0.0.1:" + m_port, "demo", "demo", Index);
			Assert.Equal(new[] { "12011.35\tSMI", "16020.8\tSPI" }, lines);
		}

		[Fact]
		public void NullsPrintAsNullMarks()
		{
			var lines = Sixpq("-f", "Id,Last", "v1:127.0.0.1:" + m_port + ",u", "demo", "demo", "/snapshot/rt/stock/all");
			Assert.Contains("UBSG\t<NULL>", lines);
		}

		[Fact]
		public void EmptyFirstValueKeepsItsColumn()
		{
			// Its own temporary data folder with a users file and one table, so this test needs
			// nothing from the shared data.
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(dir, "codes"));
			var server = new RenlefenServer.Server(dir);
			try {
				File.WriteAllText(Path.Combine(dir, "users.txt"), "demo\tdemo\n");
				// A symbol list of empty symbols arrives as an empty string.
				File.WriteAllText(Path.Combine(dir, "codes", "all.tbl"), "field\tCodes\tSymbol\t-\t8\nfield\tName\tString\t-\t8\nrow\t1\t,\tAlpha\n");
				// The second line starts with a tab, so the empty Codes value still takes its
				// column before Name.
				Assert.Equal(new[] { "Codes\tName", "\tAlpha" }, Sixpq("v2:127.0.0.1:" + server.Start(0, false), "demo", "demo", "/codes/all"));
			} finally {
				// The server is stopped before its folder is deleted, whether or not the assert
				// passed.
				server.Stop();
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void TooFewWordsPrintTheSyntax()
		{
			var lines = Sixpq("v2:127.0.0.1:" + m_port, "demo", "demo");
			Assert.Equal("Syntax: SIXPQ address username password prl", lines[0]);
		}

		[Fact]
		public void WrongPasswordPrintsAnErrorAndNoTable()
		{
			foreach (string address in new[] { "v2:127.0.0.1:" + m_port, "v1:127.0.0.1:" + m_port + ",u" })
				Assert.Equal(new[] { "Error: Invalid user name or password" }, Sixpq(address, "demo", "wrong", Index));
		}
	}
}
