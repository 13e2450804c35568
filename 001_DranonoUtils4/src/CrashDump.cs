/*
 * Installs a process-wide handler for unhandled exceptions that reports the failure, optionally
 * writes a dump file, then kills the process. The constructor registers the handler, so creating
 * an instance is enough to arm it. The report goes to the Logger when one is given, otherwise to
 * the console. saveDump writes the time, message, stack trace and the module list built by
 * moduleList, and swallows any error of its own so the kill still happens.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace Dranono.Utils4
{
	public class CrashDump
	{
		private Logger m_logger;
		private String m_dumpFileName;
		private String m_toAddress;

		public CrashDump(Logger logger, String dumpFileName)
		{
			m_logger = logger;
			m_dumpFileName = dumpFileName;
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyUnhandledExceptionHandler);
		}

        public void setReportEmail(String address)
        {
            m_toAddress = address;
        }

		void MyUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
		{
			Exception e = (Exception)args.ExceptionObject;

			if (m_logger == null) 
			{
				Console.WriteLine("Unhandled exception - terminating: " + e.Message);
				Console.WriteLine(e.StackTrace);
			}
			else
			{
				m_logger.lprintf("******************************************************");		
				m_logger.eprintf(SysLogLevel.SEV_EMERGENCY, "Unhandled exception - terminating: " + e.Message);
				m_logger.lprintf(e.StackTrace);
				m_logger.lprintf("******************************************************");	
				// Closed here because the process is killed below, with no later chance to close
				// the log.
				m_logger.Close();
			}

			if (m_dumpFileName != null && m_dumpFileName != "")
			{
				saveDump(m_dumpFileName, e);
			}
			
			// Kill ends the process at once, so nothing after this handler runs.
			Process cur = Process.GetCurrentProcess();
            cur.Kill();
		}

		internal static void saveDump(String fileName, Exception e)
		{
			try
			{
				using (FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				{
					using (StreamWriter outFile = new StreamWriter(file, System.Text.Encoding.Default))
					{
						outFile.WriteLine(DateTime.Now);
						outFile.WriteLine();		
						outFile.WriteLine(e.Message);
						outFile.WriteLine();		
						outFile.WriteLine(e.StackTrace);
						outFile.WriteLine();		
						outFile.WriteLine(moduleList());
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Builds one line per loaded module, holding its path and file version, in two passes so
		/// the executable's own modules come first. A version that cannot be read is left out and
		/// the path is kept.
		/// </summary>
		private static String moduleList()
		{
			StringBuilder sb = new StringBuilder();

			Process cur = Process.GetCurrentProcess();

			// modules from the executable's directory are listed first
			foreach(ProcessModule pm in cur.Modules)
			{
				if (pm.FileName.StartsWith(FileUtils.ExeDirectory))
				{
					sb.Append(pm.FileName);
					sb.Append(" ");
					try
					{
						sb.Append(pm.FileVersionInfo.FileVersion);
					}
					catch
					{}
					sb.Append("\n");
				}
			}

			foreach(ProcessModule pm in cur.Modules)
			{
				if (!pm.FileName.StartsWith(FileUtils.ExeDirectory))
				{
					sb.Append(pm.FileName);
					sb.Append(" ");
					try
					{
						sb.Append(pm.FileVersionInfo.FileVersion);
					}
					catch
					{}
					sb.Append("\n");
				}
			}
			return sb.ToString();
		}
	}
}
