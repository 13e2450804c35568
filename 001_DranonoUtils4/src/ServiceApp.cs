/*
 * Runs a derived application either as a Windows service or as a console program, and gives that
 * application a logger, an XML settings store and scheduled callbacks. The constructor fixes the
 * work directory, creates the logger and settings, and reads the logging, syslog and daily-job
 * options. Start handles install and remove arguments, or hands the object to ServiceBase.Run when
 * given -service, or else runs a console key loop. In both modes a worker thread calls OnAppInit,
 * OnAppRun and OnAppDeinit in that order, and two timers drive OnAppService, the daily job and
 * config-reload checks. Shutdown sets the event exposed as ShutDownSemaphore, then waits briefly
 * for the worker before tearing down timers and the logger. SettingsCollectionItem and
 * SettingsCollectionItems wrap XML nodes of the settings document with typed, defaulted attribute
 * access.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Dranono.Utils4
{
    /// <summary>
    /// Derived classes supply the OnApp hooks; the five-argument constructor is the one that sets
    /// up the work directory, logger and settings that the rest of the class uses.
    /// </summary>
    public abstract class ServiceApp : System.ServiceProcess.ServiceBase
    {
        // Service status, pinvoke
        [ DllImport( "ADVAPI32.DLL", EntryPoint = "SetServiceStatus" ) ]
        private static extern bool SetServiceStatus( IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus );

        /// <summary>
        /// Field order and types mirror the seven 32-bit fields of the Win32 SERVICE_STATUS
        /// structure, which the marshaler relies on; only currentState is ever assigned here, the
        /// rest stay zero.
        /// </summary>
        private struct SERVICE_STATUS
        {
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
        };

        /// <summary>
        /// Values written into SERVICE_STATUS.currentState; they match the Win32 service state
        /// codes.
        /// </summary>
        private enum State
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007
        };

        // Service status end


        // Fields

        private System.ComponentModel.IContainer m_components = null;
        private string m_serviceName;
        private string m_serviceDisplayName;
        private string m_serviceDescription;
        private string m_logPrefix;
        private bool m_supportsPause;
        private string m_workDir;
        private string m_fileVersion = "";

        /// <summary>
        /// Log retention in days, passed together with m_maxLogSize to Logger.SetMaxSize; may be
        /// overwritten from the "Log" section on every settings read.
        /// </summary>
        private int m_maxLogDays = 30;
        private int m_maxLogSize = 20;
        private string m_syslogServer = "";
        private SysLogLevel m_syslogSeverity = SysLogLevel.SEV_WARNING;
        /// <summary>
        /// 514 is the standard syslog port, used unless the "Syslog" section gives another.
        /// </summary>
        private int m_syslogPort = 514;

        private Settings m_settings;
        private Logger m_logger;
        /// <summary>
        /// Starts at 0 and is read from Log/Level; derived code reads it through LogLevel.
        /// </summary>
        private int m_logLevel;
        /// <summary>
        /// Daily job time defaults to 23:00 and changes only through setDailyServiceTime.
        /// </summary>
        private int m_serviceHour = 23;
        private int m_serviceMinute = 0;
        private bool m_useDailyService;
        /// <summary>
        /// When true the daily job runs only if a timer tick lands in the exact configured minute;
        /// when false a missed time is caught up later the same day.
        /// </summary>
        private bool m_ignoreMissedDailyService = true;
        /// <summary>
        /// Stays false until setServiceInterval is called, so CallAppService ticks do nothing
        /// before that.
        /// </summary>
        private bool m_useService;
        private int m_intervalMinutes = 1;
        /// <summary>
        /// Midnight of the day the daily job last ran; compared with today's midnight in service().
        /// </summary>
        private DateTime m_lastDailyService;
        /// <summary>
        /// Last seen change time of the settings file; service() reloads settings when the file's
        /// time differs from it.
        /// </summary>
        private DateTime m_iniFileTime;
        /// <summary>
        /// Set only by the -service argument in Start; selects service mode and suppresses console
        /// use.
        /// </summary>
        private bool m_runningAsService = false;

        /// <summary>
        /// While true, OnCustomCommand collects characters into m_longCmdString instead of passing
        /// them one by one.
        /// </summary>
        private bool m_longCmdFlag;
        private string m_longCmdString = "";

        /// <summary>
        /// One status structure reused for every SetServiceStatus call, so only currentState
        /// changes between reports.
        /// </summary>
        private SERVICE_STATUS m_serviceStatus = new SERVICE_STATUS();

        /// <summary>
        /// Set by OnStop or by the console exit key; derived OnAppRun code sees it as
        /// ShutDownSemaphore and should return once it is set.
        /// </summary>
        private ManualResetEvent m_shutdownSem = new ManualResetEvent( false );
        /// <summary>
        /// Set by internalRun after OnAppDeinit returns; shutdown waits up to 9 seconds for it.
        /// </summary>
        private ManualResetEvent m_hasStoppedEvent = new ManualResetEvent( false );
        /// <summary>
        /// Never set in this class; exposed as ServiceThreadHasStoppedEvent for derived code, and
        /// shutdown waits up to 500 ms for it.
        /// </summary>
        private ManualResetEvent m_serviceHasStoppedEvent = new ManualResetEvent( false );

        private Thread m_workerThread;
        private Timer m_appServiceTimer;
        private Timer m_serviceTimer;

        protected ManualResetEvent ShutDownSemaphore
        {
            get
            {
                return m_shutdownSem;
            }
        }

        protected ManualResetEvent ServiceThreadHasStoppedEvent
        {
            get
            {
                return m_serviceHasStoppedEvent;
            }
        }

        protected Logger logger
        {
            get
            {
                return m_logger;
            }
        }

        protected int LogLevel
        {
            get
            {
                return m_logLevel;
            }
        }

        protected string WorkDir
        {
            get
            {
                return m_workDir;
            }
        }

        protected Settings settings
        {
            get
            {
                return m_settings;
            }
        }

        /// <summary>
        /// Write-only; Start overwrites it with the executable's file version, so a value set
        /// before Start is replaced.
        /// </summary>
        public string fileVersion
        {
            set
            {
                m_fileVersion = value;
            }
        }

        protected bool RunningAsService
        {
            get
            {
                return m_runningAsService;
            }
        }

        public ServiceApp()
        {
        }

        /// <summary>
        /// Order matters: the work directory must exist before the current directory, logger and
        /// settings use it, and Init needs both logger and settings.
        /// </summary>
        public ServiceApp( string serviceName, string serviceDisplayName, string serviceDescription, string logPrefix, bool supportsPause )
        {
            m_serviceName = serviceName;
            m_serviceDisplayName = serviceDisplayName;
            m_serviceDescription = serviceDescription;
            m_logPrefix = logPrefix;
            m_supportsPause = supportsPause;

            // On Unix the current directory is used as the work directory instead of the
            // executable's folder.
            if ( Environment.OSVersion.Platform == PlatformID.Unix )
            { 
                // Behavior different for different OS
                m_workDir = ".";
            }
            else
            {
                m_workDir = Path.GetDirectoryName( Process.GetCurrentProcess().MainModule.FileName );
                string currDir = Path.GetFileName( m_workDir ).ToUpper();
                // Lets a build output folder resolve to its parent, e.g. an executable in
                // C:\App\bin\Release gives work directory C:\App\bin; the name is upper-cased
                // first, so "Debug" and "debug" both match.
                if ( currDir.CompareTo( "DEBUG" ) == 0 || currDir.CompareTo( "RELEASE" ) == 0 )
                {
                    m_workDir = Path.GetDirectoryName( m_workDir );
                }
            }
            // Makes relative paths used elsewhere resolve against the work directory.
            Directory.SetCurrentDirectory( m_workDir );

            // Logs go to the LOG subfolder, joined with a backslash.
            m_logger = new Logger( m_serviceName, m_logPrefix, m_workDir + "\\LOG" );

            m_settings = new Settings( m_workDir );

            Init();
        }

        /// <summary>
        /// Registers the executable as a service, then appends " -service" to its registry
        /// ImagePath so that a launch by the service control manager reaches the service branch of
        /// Start.
        /// </summary>
        private void installService()
        {
            m_logger.lprintf( "Installing service {0}", m_serviceName );

            try
            {
                TransactedInstaller t = new TransactedInstaller();
                SIXServiceInstaller s = new SIXServiceInstaller( m_serviceName, m_serviceDisplayName, m_serviceDescription );
                t.Installers.Add( s );
                // The /assemblypath option tells the installer which executable to register.
                string[] cmdLine = { string.Format( "/assemblypath={0}", Process.GetCurrentProcess().MainModule.FileName ) };
                InstallContext Context = new InstallContext( null, cmdLine );
                t.Context = Context;
                t.Install( new Hashtable() );

                RegistryKey theKey = Registry.LocalMachine;
                RegistryKey skey = theKey.OpenSubKey( "System" );
                RegistryKey ccsKey = skey.OpenSubKey( "CurrentControlSet" );
                RegistryKey servicesKey = ccsKey.OpenSubKey( "Services" );
                // Opened writable so ImagePath can be changed.
                RegistryKey thisService = servicesKey.OpenSubKey( m_serviceName, true );

                string path = (string)thisService.GetValue( "ImagePath" );
                // For example an ImagePath of C:\App\app.exe becomes C:\App\app.exe -service; an
                // empty or absent value is left as it is.
                if ( (path != null) && (path != "") )
                {
                    path += " -service";
                    thisService.SetValue( "ImagePath", path );
                }

                thisService.Close();
                servicesKey.Close();
                ccsKey.Close();
                skey.Close();
                theKey.Close();
            }
            catch ( Exception x )
            {
                // Any exception, including one in the registry step after the installer has run,
                // is logged and the success message is skipped.
                m_logger.eprintf( SysLogLevel.SEV_ERROR, "Failed to install service {0}: {1}", m_serviceName, x.Message );
                return;
            }
            m_logger.lprintf( "Service {0} is installed", m_serviceName );
        }

        /// <summary>
        /// Uninstalls through the same installer type as installService; failures are logged, not
        /// thrown.
        /// </summary>
        private void removeService()
        {
            m_logger.lprintf( "Removing service {0}", m_serviceName );
            try
            {
                TransactedInstaller t = new TransactedInstaller();
                SIXServiceInstaller s = new SIXServiceInstaller( m_serviceName, m_serviceDisplayName, m_serviceDescription );
                t.Installers.Add( s );
                string[] cmdLine = { string.Format( "/assemblypath={0}", Process.GetCurrentProcess().MainModule.FileName ), m_serviceName };
                InstallContext Context = new InstallContext( null, cmdLine );
                t.Context = Context;
                t.Uninstall( null );
            }
            catch ( Exception x )
            {
                m_logger.eprintf( SysLogLevel.SEV_ERROR, "Failed to remove service {0}: {1}", m_serviceName, x.Message );
                return;
            }
            m_logger.lprintf( "Service {0} is removed", m_serviceName );
        }

        /// <summary>
        /// Each read passes the field's current value as default, so a missing key keeps the
        /// initial value or the value from the previous read.
        /// </summary>
        private void ReadPrivateSettings()
        {
            m_syslogServer = m_settings.GetString( "Syslog", "Server", m_syslogServer );
            m_syslogPort = m_settings.GetInt( "Syslog", "Port", m_syslogPort );
            m_syslogSeverity = (SysLogLevel)m_settings.GetInt( "Syslog", "Level", (int)m_syslogSeverity );
            // "Severity" is read after "Level" with the Level result as its default, so Severity
            // wins when both keys exist.
            m_syslogSeverity = (SysLogLevel)m_settings.GetInt( "Syslog", "Severity", (int)m_syslogSeverity );

            m_logLevel = m_settings.GetInt( "Log", "Level", m_logLevel );
            m_maxLogDays = m_settings.GetInt( "Log", "Maxdays", m_maxLogDays );
            m_maxLogSize = m_settings.GetInt( "Log", "Maxsize", m_maxLogSize );
            string lastDailyService = m_settings.GetString( "DailyService", "LastServiceDate", "" );
            if ( lastDailyService == "" )
            {
                // init to yesterday
                DateTime target = DateTime.Now;
                // With no stored date, e.g. run at 14:00, this gives midnight of yesterday, so the
                // daily job is due today.
                m_lastDailyService = new DateTime( target.Year, target.Month, target.Day );
                m_lastDailyService = m_lastDailyService.AddDays( -1 );
            }
            else
            {
                // Parsed with the Swedish culture, which accepts the yyyy-MM-dd text that
                // service() stores; an unparseable value makes DateTime.Parse throw out of this
                // method.
                IFormatProvider provider = new CultureInfo( "sv-SE" );
                m_lastDailyService = DateTime.Parse( lastDailyService, provider );
            }
        }

        /// <summary>
        /// Called once from the constructor; service() repeats the same read-and-apply steps when
        /// the file changes.
        /// </summary>
        private void Init()
        {
            // The file time is taken before reading, so a later change is seen by the next
            // service() tick.
            m_iniFileTime = m_settings.FileChangeDatetime;

            ReadPrivateSettings();

            m_logger.SetMaxSize( m_maxLogDays, m_maxLogSize );
            m_logger.ChangeSyslogSettings( m_syslogServer, m_syslogSeverity, m_syslogPort );
            m_logger.flush();
        }

        /// <summary>
        /// Nulls the logger after disposing it, so the repeated calls from Start, OnStop and
        /// Dispose dispose it only once.
        /// </summary>
        private void Deinit()
        {
            if ( m_logger != null )
            {
                m_logger.Dispose();
                m_logger = null;
            }
        }

        /// <summary>
        /// Reports START_PENDING, starts the worker thread if none exists, creates the timers, then
        /// reports RUNNING; OnStart returns quickly because the application work runs on the worker
        /// thread.
        /// </summary>
        protected sealed override void OnStart( string[] args )
        {
            IntPtr handle = this.ServiceHandle;
            m_serviceStatus.currentState = (int)State.SERVICE_START_PENDING;
            SetServiceStatus( handle, ref m_serviceStatus );

            if ( m_workerThread == null )
            {
                string title = buildTitleString( "Starting up" );
                m_logger.lprintf( SysLogLevel.SEV_INFORMATIONAL, title );
                m_workerThread = new Thread( this.internalRun );
                m_workerThread.Start();
            }

            initTimers();

            m_serviceStatus.currentState = (int)State.SERVICE_RUNNING;
            SetServiceStatus( handle, ref m_serviceStatus );
        }

        /// <summary>
        /// The order is: report STOP_PENDING, ask for extra time, signal and wait for the worker,
        /// abort it, dispose the timers, report STOPPED, and only then dispose the logger.
        /// </summary>
        protected sealed override void OnStop()
        {
            IntPtr handle = this.ServiceHandle;
            m_serviceStatus.currentState = (int)State.SERVICE_STOP_PENDING;
            SetServiceStatus( handle, ref m_serviceStatus );

            // 10 seconds covers the 9 s plus 500 ms waits below.
            RequestAdditionalTime( 10000 );

            if ( m_workerThread != null )
            {
                m_shutdownSem.Set(); // Signal the thread to stop
                m_hasStoppedEvent.WaitOne( 9000, true ); // Wait for the tread to set it
                m_serviceHasStoppedEvent.WaitOne( 500, true );

                try
                {
                    // Abort is called whether or not the worker has finished; any exception it
                    // throws is swallowed.
                    m_workerThread.Abort();
                }
                catch
                {
                }
            }

            // Dispose of the timer resources.
            m_appServiceTimer.Dispose();
            m_serviceTimer.Dispose();

            m_serviceStatus.currentState = (int)State.SERVICE_STOPPED;
            SetServiceStatus( handle, ref m_serviceStatus );

            Deinit();
            ExitCode = 0;
        }

        /// <summary>
        /// Does nothing before a worker thread exists; otherwise OnAppPause runs between the
        /// PAUSE_PENDING and PAUSED reports.
        /// </summary>
        protected sealed override void OnPause()
        {
            if ( m_workerThread != null )
            {
                IntPtr handle = this.ServiceHandle;
                m_serviceStatus.currentState = (int)State.SERVICE_PAUSE_PENDING;
                SetServiceStatus( handle, ref m_serviceStatus );

                OnAppPause();

                m_serviceStatus.currentState = (int)State.SERVICE_PAUSED;
                SetServiceStatus( handle, ref m_serviceStatus );
            }
        }

        /// <summary>
        /// Mirror of OnPause: OnAppContinue runs between CONTINUE_PENDING and RUNNING.
        /// </summary>
        protected sealed override void OnContinue()
        {
            if ( m_workerThread != null )
            {
                IntPtr handle = this.ServiceHandle;
                m_serviceStatus.currentState = (int)State.SERVICE_CONTINUE_PENDING;
                SetServiceStatus( handle, ref m_serviceStatus );

                OnAppContinue();

                m_serviceStatus.currentState = (int)State.SERVICE_RUNNING;
                SetServiceStatus( handle, ref m_serviceStatus );
            }
        }

        /// <summary>
        /// Service custom commands use codes 128 to 255, so subtracting 128 gives a character 0 to
        /// 127; e.g. command 193 gives 'A'. Between a 0x02 and a 0x03 the characters are collected,
        /// then base64-decoded and passed to OnAppCmdString; outside that they go one by one to
        /// OnAppCmdChar.
        /// </summary>
        protected sealed override void OnCustomCommand( int command )
        {
            char c = (char)(command - 128);
            switch ( c )
            {
                case (char)0x02: // Long cmd header
                    m_longCmdFlag = true;
                    m_longCmdString = "";
                    break;
                case (char)0x03: // Long cmd string end
                    // A 0x03 with no preceding 0x02 is ignored.
                    if ( m_longCmdFlag )
                    {
                        string s = Utils.base64Decode( m_longCmdString );
                        OnAppCmdString( s );
                        m_longCmdString = "";
                        m_longCmdFlag = false;
                    }
                    break;
                default:
                    if ( m_longCmdFlag )
                    {
                        m_longCmdString += c.ToString();
                    }
                    else
                    {
                        OnAppCmdChar( c );
                    }
                    break;
            }
        }

        /// <summary>
        /// Worker thread body: OnAppRun is expected to block until shutdown, after which
        /// OnAppDeinit runs and m_hasStoppedEvent releases the waiting shutdown code.
        /// </summary>
        private void internalRun()
        {
            OnAppInit();

            // Only console mode has a console to title and configure.
            if ( !m_runningAsService )
            {
                Console.Title = buildTitleString( "" );
                Console.TreatControlCAsInput = true;
            }
            logger.lprintf( "Started" );

            OnAppRun();

            OnAppDeinit();

            m_hasStoppedEvent.Set(); // Set the has stopped event since we have safed off everything we need to.
        }

        /// <summary>
        /// Timer callback every 30 seconds: runs the daily job when due, then reloads settings if
        /// the file's change time has moved.
        /// </summary>
        private void service( object o )
        {
            if ( m_useDailyService )
            {
                DateTime currDate = DateTime.Now;
                DateTime target = new DateTime( currDate.Year, currDate.Month, currDate.Day );

                bool timeLimitExceeded;
                if ( m_ignoreMissedDailyService )
                {
                    // Only the configured minute qualifies; the 30 s timer hits that minute about
                    // twice, and the m_lastDailyService update stops the second run; a process not
                    // running in that minute skips the day.
                    timeLimitExceeded = (m_lastDailyService < target) && (m_serviceHour == currDate.Hour) && (m_serviceMinute == currDate.Minute);
                }
                else
                {
                    // Catch-up mode: any time at or after the configured time qualifies, e.g. with
                    // 06:30 configured and a process started at 10:00 after yesterday's run, the
                    // job runs at the first tick.
                    timeLimitExceeded = (m_lastDailyService < target) && ((m_serviceHour < currDate.Hour) || ((m_serviceHour == currDate.Hour) && (m_serviceMinute <= currDate.Minute)));
                }

                if ( timeLimitExceeded )
                {
                    // The midnight of today is stored, not the current time, so the next day's
                    // target compares greater and the job runs at most once a day; it is set
                    // before the job so a tick during a long job doesn't start it again.
                    m_lastDailyService = target;
                    OnAppDailyService();
                    // Stored as yyyy-MM-dd, the format ReadPrivateSettings parses back.
                    m_settings.SetString( "DailyService", "LastServiceDate", m_lastDailyService.ToString( "yyyy-MM-dd" ) );

                    // The write above may change the settings file, so the stored time is
                    // refreshed and the job's own write is not treated as an outside change.
                    m_iniFileTime = m_settings.FileChangeDatetime;
                }
            }
            // Any difference, earlier or later, counts as a change.
            if ( m_iniFileTime.CompareTo( m_settings.FileChangeDatetime ) != 0 )
            {
                m_iniFileTime = m_settings.FileChangeDatetime;
                m_settings.Reload();
                ReadPrivateSettings();
                m_logger.SetMaxSize( m_maxLogDays, m_maxLogSize );
                m_logger.ChangeSyslogSettings( m_syslogServer, m_syslogSeverity, m_syslogPort );
                m_logger.lprintf( "Configuration file change detected" );
                OnAppIniFileChanged();
            }
        }

        private string buildTitleString( string action )
        {
            string s;
            string asService = "";
            if ( m_runningAsService )
            {
                asService = " as service";
            }

            if ( m_fileVersion != "" )
            {
                s = string.Format( "{3}{0} Ver {1}{2}", m_serviceName, m_fileVersion, asService, action == "" ? "" : action + " " );
            }
            else
            {
                s = string.Format( "{2}{0} Ver [N/A]{1}", m_serviceName, asService, action == "" ? "" : action + " " );
            }
            return s;
        }

        /// <summary>
        /// Both timers fire immediately (due time 0); the application timer repeats every
        /// m_intervalMinutes, e.g. 1 minute gives 60000 ms, and the service timer every 30 s.
        /// </summary>
        private void initTimers()
        {
            m_appServiceTimer = new Timer( this.CallAppService, 0, 0, m_intervalMinutes * 60 * 1000 );
            m_serviceTimer = new Timer( this.service, 0, 0, 30000 );
        }

        /// <summary>
        /// Entry point for the program's arguments, matched case-insensitively; install and remove
        /// return at once, only the dash form of -service is recognized, and other arguments are
        /// ignored.
        /// </summary>
        public void Start( string[] args )
        {
            foreach ( string s in args )
            {
                switch ( s.ToUpper() )
                {
                    case "/INSTALL":
                    case "-INSTALL":
                        installService();
                        Deinit(); // else logger thread will block termination
                        return;
                    case "/REMOVE":
                    case "-REMOVE":
                        removeService();
                        Deinit(); // else logger thread will block termination
                        return;
                    case "-SERVICE":
                        m_runningAsService = true;
                        break;
                }
            }

            // Read here so the title and log lines in both modes carry the executable's version.
            m_fileVersion = Process.GetCurrentProcess()?.MainModule.FileVersionInfo?.FileVersion;

            if ( m_runningAsService )
            {
                m_logger.SetDisplay( false );
                // Service mode
                m_components = new System.ComponentModel.Container();

                this.ServiceName = m_serviceName;
                this.CanPauseAndContinue = m_supportsPause;
                this.CanHandleSessionChangeEvent = false;

                // Define the mainthread as a service, else we just can't do it :-)
                System.ServiceProcess.ServiceBase.Run( this );
                return;
            }

            // Console Mode
            Console.Title = buildTitleString( "Starting up" );

            m_logger.lprintf( SysLogLevel.SEV_INFORMATIONAL, Console.Title );

            // Start worker thread
            m_workerThread = new Thread( this.internalRun );
            m_workerThread.Start();
            initTimers();

            int key;
            bool ctrlCFlag = false;
            do
            {
                // Polls every 200 ms instead of blocking in ReadKey.
                if ( Console.KeyAvailable )
                {
                    key = Console.ReadKey( true ).KeyChar;
                    // Only 0x06 ends the loop; once internalRun has set TreatControlCAsInput,
                    // Ctrl-C arrives as a key and goes to OnAppCmdChar instead of ending the
                    // process.
                    if ( key == 0x06 ) // Ctrl-F
                    {
                        ctrlCFlag = true;
                    }
                    else
                    {
                        OnAppCmdChar( (char)key );
                    }
                }
                else
                {
                    Thread.Sleep( 200 );
                }
            } while ( !ctrlCFlag );

            // shut down
            m_shutdownSem.Set(); // Signal the thread to stop
            // Same shutdown waits as OnStop, without the service status reports.
            m_hasStoppedEvent.WaitOne( 9000, true ); // Wait for the tread to set it
            m_serviceHasStoppedEvent.WaitOne( 500, true );

            try
            {
                m_workerThread.Abort();
            }
            catch
            {
            }

            // Dispose of the timer resources.
            m_appServiceTimer.Dispose();
            m_serviceTimer.Dispose();

            Deinit();
        }

        protected abstract void OnAppInit();
        protected abstract void OnAppRun();
        protected abstract void OnAppPause();
        protected abstract void OnAppContinue();
        protected abstract void OnAppDeinit();

        protected abstract void OnAppCmdChar( char cmd );
        protected abstract void OnAppCmdString( string cmd );
        protected abstract void OnAppIniFileChanged();

        /// <summary>
        /// Returns false and changes nothing when hour is outside 0..23 or minute outside 0..59;
        /// otherwise enables the daily job, e.g. (7, 30, false) runs it at or after 07:30.
        /// </summary>
        public bool setDailyServiceTime( int hour, int minute, bool ignoreMissed )
        {
            if ( (hour >= 0) && (hour <= 23) && (minute >= 0) && (minute <= 59) )
            {
                m_serviceHour = hour;
                m_serviceMinute = minute;
                m_ignoreMissedDailyService = ignoreMissed;
                m_useDailyService = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Values below 1 are ignored; m_appServiceTimer is created by initTimers, so this needs
        /// the timers to exist. Change(0, …) fires OnAppService at once, then e.g. every 900000 ms
        /// for 15 minutes.
        /// </summary>
        public void setServiceInterval( int intervalMinutes )
        {
            if ( intervalMinutes < 1 )
                return;

            m_intervalMinutes = intervalMinutes;
            m_appServiceTimer.Change( 0, m_intervalMinutes * 60 * 1000 );
            m_useService = true;
        }

        /// <summary>
        /// Default does nothing; service() calls it at most once per day when the daily job is
        /// enabled.
        /// </summary>
        protected virtual void OnAppDailyService()
        {
            return;
        }

        /// <summary>
        /// Timer callback that forwards to OnAppService only after setServiceInterval has enabled
        /// it.
        /// </summary>
        private void CallAppService( object o )
        {
            if ( m_useService )
                OnAppService();
        }

        protected virtual void OnAppService()
        {
            return;
        }

        /// <summary>
        /// Disposes the logger before the component container and the base class.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            Deinit();

            if ( disposing && (m_components != null) )
            {
                m_components.Dispose();
            }
            base.Dispose( disposing );
        }

        ~ServiceApp()
        {
            Dispose( false );
        }
    }

    /// <summary>
    /// Result of one attribute lookup: the text and whether it was present and non-empty.
    /// </summary>
    class SettingsValue
    {
        public bool m_valid;
        public string m_value;

        public SettingsValue()
        {
        }
    }

    /// <summary>
    /// Typed reads and writes of the attributes of one XML node in the Settings document.
    /// </summary>
    public class SettingsCollectionItem
    {
        private Settings m_settings;
        private System.Xml.XmlNode m_node;

        public SettingsCollectionItem( Settings settings, System.Xml.XmlNode node )
        {
            m_settings = settings;
            m_node = node;
        }

        /// <summary>
        /// The name is lower-cased before lookup; a missing attribute makes .Value throw, which is
        /// caught, and an empty value counts as missing, so callers fall back to their default in
        /// both cases.
        /// </summary>
        private SettingsValue GetValue( string name )
        {
            SettingsValue result = new SettingsValue();
            name = name.ToLower();

            result.m_valid = false;
            result.m_value = "";
            try
            {
                result.m_value = m_node.Attributes.GetNamedItem( name ).Value;
            }
            catch ( Exception )
            {
                return result; // Not found
            }

            if ( result.m_value == null ) // Not found
                return result;
            if ( result.m_value == "" ) // Empty
                return result;
            result.m_valid = true;
            return result;
        }

        public string GetString( string name, string defValue )
        {
            SettingsValue value = GetValue( name );
            if ( !value.m_valid )
                return defValue;

            return value.m_value;
        }

        /// <summary>
        /// A missing, empty, non-numeric or out-of-range value returns defValue; e.g. "abc" gives
        /// defValue.
        /// </summary>
        public int GetInt( string name, int defValue )
        {
            int i;
            SettingsValue value = GetValue( name );
            if ( !value.m_valid )
                return defValue;

            try
            {
                i = int.Parse( value.m_value );
            }
            catch ( Exception )
            {
                i = defValue;
            }
            return i;
        }

        /// <summary>
        /// bool.Parse accepts only true/false text in any case, so values like "1" or "yes" give
        /// defValue.
        /// </summary>
        public bool GetBool( string name, bool defValue )
        {
            bool b;

            SettingsValue value = GetValue( name );
            if ( !value.m_valid )
                return defValue;

            try
            {
                b = bool.Parse( value.m_value );
            }
            catch ( Exception )
            {
                b = defValue;
            }
            return b;
        }

        /// <summary>
        /// The lower-cased name is used as an XPath relative to this node, so it selects child
        /// elements of that name; an invalid expression returns null, while no matches gives a
        /// collection with Count 0.
        /// </summary>
        public SettingsCollectionItems GetCollection( string collectionName )
        {
            collectionName = collectionName.ToLower();
            try
            {
                System.Xml.XmlNodeList nl = m_node.SelectNodes( collectionName );
                if ( nl == null )
                    return null;
                return new SettingsCollectionItems( m_settings, nl );
            }
            catch ( Exception )
            {
            }
            return null;
        }

        /// <summary>
        /// SetNamedItem replaces any existing attribute of the same lower-cased name; with AutoSave
        /// on the document is saved at once, and a failed save or any exception returns false.
        /// </summary>
        private bool SetValue( string name, string strValue )
        {
            try
            {
                name = name.ToLower();
                System.Xml.XmlAttribute xmlAttr = m_settings.doc.CreateAttribute( name );
                xmlAttr.InnerText = strValue;
                m_node.Attributes.SetNamedItem( xmlAttr );

                if ( m_settings.AutoSave && !m_settings.SaveDocument() )
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool SetString( string name, string strValue )
        {
            return SetValue( name, strValue );
        }

        public bool SetInt( string name, int intValue )
        {
            string sValue = intValue.ToString();
            return SetValue( name, sValue );
        }

        /// <summary>
        /// Writes "True" or "False", which GetBool parses back.
        /// </summary>
        public bool SetBool( string name, bool blnValue )
        {
            return SetValue( name, blnValue.ToString() );
        }

        /// <summary>
        /// Needed to persist changes when AutoSave is off; the save result is not returned.
        /// </summary>
        public void save()
        {
            m_settings.SaveDocument();
        }
    }

    /// <summary>
    /// Indexed view over a node list from GetCollection, sharing the same Settings.
    /// </summary>
    public class SettingsCollectionItems
    {
        private Settings m_settings;
        private System.Xml.XmlNodeList m_nodes;

        public SettingsCollectionItems( Settings settings, System.Xml.XmlNodeList nodes )
        {
            m_settings = settings;
            m_nodes = nodes;
        }

        public int Count
        {
            get { return m_nodes.Count; }
        }

        /// <summary>
        /// Returns a new wrapper on each access, and null for an index the list cannot supply.
        /// </summary>
        public SettingsCollectionItem this[int index]
        {
            get
            {
                try
                {
                    return new SettingsCollectionItem( m_settings, m_nodes[index] );
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
