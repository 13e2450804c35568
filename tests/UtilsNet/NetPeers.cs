using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dranono.Utils4;

namespace Tests.UtilsNet
{
	/// <summary>Temp folders, loggers and free loopback ports for the network tests.</summary>
	static class NetPeers
	{
		/// <summary>One folder for the logs and settings files of these tests, reused by every run.</summary>
		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "utilsnet-tests");
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static Logger NewLogger(object owner)
		{
			Logger logger = new Logger(owner, "NetTest", "nt", TempDir());
			logger.SetDisplay(false);
			return logger;
		}

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}
}
