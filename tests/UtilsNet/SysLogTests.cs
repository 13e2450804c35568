/*
 * Checks that Logger and SysLog send syslog lines over UDP to the server named in a settings file.
 * Config writes that file into the shared temp folder with level 4 and application NetApp. A
 * loopback UdpClient on a free port plays the server, and Receive returns null when no datagram
 * arrives within its timeout.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dranono.Utils4;
using Xunit;

namespace Tests.UtilsNet
{
	public class SysLogTests
	{
		// Settings(object): tied to this assembly.
		Settings Config(string name, int port)
		{
			string dir = NetPeers.TempDir();
			string file = name + ".config";
			File.WriteAllText(Path.Combine(dir, file), string.Format(
				"<?xml version=\"1.0\"?><settings><Drift><syslog server=\"127.0.0.1\" port=\"{0}\" level=\"4\" application=\"NetApp\"/>" +
				"<log directory=\"{1}\"/></Drift></settings>", port, dir));
			Settings s = new Settings(this);
			s.SetPath(dir);
			s.SetFilename(file);
			return s;
		}

		static string Receive(UdpClient udp, int timeoutMs)
		{
			udp.Client.ReceiveTimeout = timeoutMs;
			IPEndPoint from = null;
			try { return Encoding.GetEncoding(1252).GetString(udp.Receive(ref from)); }
			catch (SocketException) { return null; }
		}

		static UdpClient Listen(out int port)
		{
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
			return udp;
		}

		[Fact]
		public void LoggerSendsLinesAtOrUnderTheConfiguredLevel()
		{
			int port;
			using (UdpClient udp = Listen(out port))
			{
				using (Logger log = new Logger(this, Config("syslog-logger", port)))
				{
					log.SetDisplay(false);
					log.lprintf(SysLogLevel.SEV_NOTICE, "just a notice");
					log.lprintf(SysLogLevel.SEV_WARNING, "disk low");
				}
				// The notice is held back and only the warning arrives, as "<132>", a timestamp,
				// the host name, "NetApp:" and the text.
				Assert.Matches(@"^<132>[A-Z][a-z]{2} \d\d \d\d:\d\d:\d\d \S+ NetApp: disk low$", Receive(udp, 3000));
				// A further 300 ms of silence confirms that the notice was not sent late.
				Assert.Null(Receive(udp, 300));
			}
		}

		[Fact]
		public void StandaloneSysLogReadsItsSettingsBeforeSending()
		{
			int port;
			using (UdpClient udp = Listen(out port))
			{
				new SysLog(Config("syslog-standalone", port)).SendMessage(SysLogLevel.SEV_ERROR, "from settings");
				Assert.EndsWith(" NetApp: from settings", Receive(udp, 3000));
				// SendUdp puts the text on the wire as it is, with no header.
				new SysLog(Config("syslog-udp", port)).SendUdp("raw line");
				Assert.Equal("raw line", Receive(udp, 3000));
			}
		}
	}
}
