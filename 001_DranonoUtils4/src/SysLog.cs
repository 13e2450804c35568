using System;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace Dranono.Utils4
{
    public class SysLog
    {
        protected enum SLTYPE
        {
            NONE, NOPARAM, PARAMS, SETTINGS, PATH, PATHFILE            
        }

        protected SLTYPE m_sltype;
        protected string m_application;
        protected Socket m_sock;
        protected int m_port;
        protected string m_server;
        protected SysLogLevel m_level;
        protected Settings m_s; // if we want to initialize with settings
        protected string m_path; // If we want to read settings from a file
        protected string m_fileName;

        private bool m_sysLogInitiated = false;
        
        public SysLog(string application, string server, SysLogLevel level, int port)
        {
            m_sltype = SLTYPE.PARAMS;
            
            if (string.IsNullOrEmpty(application))
            {
                m_application = "<UNKNOWN>";
            }
            else
            {
                m_application = application;
            }

            ChangeSettings(server, level, port);
        }

        public SysLog(Settings s)
        {
            m_sltype = SLTYPE.SETTINGS;
            m_s = s;
        }

        public SysLog(string path)
        {
            m_sltype = SLTYPE.PATH;
            m_path = path;
        }

        public SysLog()
        {
            m_sltype = SLTYPE.NOPARAM;
        }

        public SysLog(string path, string fileName)
        {
            m_sltype = SLTYPE.PATHFILE;
            m_path = path;
            m_fileName = fileName;
        }

        public void InitSysLog()
        {
            if (m_sysLogInitiated) return;

            m_sysLogInitiated = true;

            // Use settings to load parameters
            switch (m_sltype)
            {
                case (SLTYPE.SETTINGS):
                    m_application = m_s.GetString("Syslog", "Application", "<UNKNOWN>");
                    ChangeSettings(m_s.GetString("Syslog", "Server", ""),
                        (SysLogLevel)m_s.GetInt("Syslog", "Level", (int)SysLogLevel.SEV_WARNING),
                        m_s.GetInt("Syslog", "Port", 514));
                    break;
                case (SLTYPE.PATH):
                {
                    Settings s = new Settings(m_path);
                    m_application = s.GetString("Syslog", "Application", "<UNKNOWN>");
                    ChangeSettings(s.GetString("Syslog", "Server", ""),
                        (SysLogLevel)s.GetInt("Syslog", "Level", (int)SysLogLevel.SEV_WARNING),
                        s.GetInt("Syslog", "Port", 514));
                    break;
                }
                case (SLTYPE.PATHFILE):
                {
                    Settings s = new Settings(m_path, m_fileName);
                    m_application = s.GetString("Syslog", "Application", "<UNKNOWN>");
                    ChangeSettings(s.GetString("Syslog", "Server", ""),
                        (SysLogLevel)s.GetInt("Syslog", "Level", (int)SysLogLevel.SEV_WARNING),
                        s.GetInt("Syslog", "Port", 514));
                    break;
                }
            }

            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 2000);
        }

        public void ChangeSettings(string server, SysLogLevel level, int port)
        {
            m_port = port;
            m_level = level;
            m_server = server;
        }
        
        
        public void SendUdp(string msg)
        {
            Encoding enc = Encoding.GetEncoding(1252);

            InitSysLog();

            if (string.IsNullOrEmpty(m_server))
                return;

            IPAddress serv;
            
            try
            {
                // The socket is IPv4, so the first IPv4 address is taken.
                serv = Array.Find(Dns.GetHostEntry(m_server).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception)
            {
                return;
            }
            
            try
            {
                var sendTo = new IPEndPoint(serv, m_port);
                byte[] data = enc.GetBytes(msg);
                m_sock.SendTo(data, sendTo);
            }
            catch (Exception) { }
        }

        protected void SendLine(SysLogLevel level, string text)
        {
            DateTime dt = DateTime.Now;
			
            string[] months = {"Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"};
            int monthidx = dt.Month - 1;
            
            if (monthidx < 0) monthidx = 0;
            else if (monthidx > 11) monthidx = 11;
            
            string curDate = String.Format("{0} {1} {2}", months[monthidx], dt.Day.ToString("00"), dt.ToString("HH:mm:ss"));
            
            var message = String.Format("<{0}>{1} {2} {3}: {4}", 128 + (int)level, curDate, System.Environment.MachineName, m_application, text);
            
            if (message.Length > 1000)
            {
                message = message.Substring(0, 1000);
            }
            
            SendUdp(message);
        }

        public void SendMessage(SysLogLevel level, string text)
        {
            InitSysLog();
            if (string.IsNullOrEmpty(m_server) || level > m_level)
                return;

            int len = text.Length;
            
            int lastpos = 0;
            
            for (int pos = 0; pos <= len -1 ; pos++)
            {
                if (text[pos] == '\n')
                {
                    string line = text.Substring(lastpos, pos - lastpos);
                    SendLine(level, line);
                    lastpos = pos + 1;
                }
                else if (pos == len -1)
                {
                    string line = text.Substring(lastpos, len - lastpos);
                    SendLine(level, line);
                }
            }
        }

        public string Server
        {
            get { return m_server; }
        }

        public int Port
        {
            get { return m_port; }
        }


        public SysLogLevel Level
        {
            get { return m_level; }
        }

        public string Application
        {
            get { return m_application; }
        }
    }
}
