/*
 * Publishes application metrics to a Zabbix server over TCP as host/key/data messages whose fields
 * are base64-encoded, and sends one-off traps. Callers register variables by name before
 * StartPublishing, then update them through the increment, set and push methods or let sampler
 * callbacks supply values. StartPublishing writes two template files and starts two timers. One
 * periodically fetches the server's active-check list, which marks listed keys supported, sets
 * their intervals and creates placeholders for unknown keys. The other ticks each second and sends
 * items whose interval has elapsed. Item state is shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;

namespace Dranono.Utils4
{
    public class ZabbixAgent : IDisposable
    {
        /// <summary>
        /// NONE is used only for placeholders created when the server lists an unregistered key;
        /// every value setter rejects it and it has no sampler.
        /// </summary>
        public enum ZabbixItemType { NONE, STRING, INT, FLOAT }
        /// <summary>
        /// Sampler callbacks receive the item's registered name, not its prefixed key, and are
        /// called by publishWorker on a thread-pool thread while the agent lock is held.
        /// </summary>
        public delegate int    SampleIntEvent(string name);
        public delegate string SampleStringEvent(string name);
        public delegate double SampleFloatEvent(string name);

        /// <summary>
        /// Per-variable state shared by registration, the setters, publishWorker and
        /// processZabbixMsg; its fields are public and changed directly by the outer class.
        /// </summary>
        class ZabbixItem
        {
            public string         m_name;
            public string         m_key;
            public ZabbixItemType m_type;
            /// <summary>
            /// True only for placeholders built from a server reply for an unregistered key; such
            /// items are never marked supported.
            /// </summary>
            public bool           m_fromZabbix;
            /// <summary>
            /// Starts false and becomes true only when an active-check reply lists the key; until
            /// then buildZabbixMsg produces nothing for a registered item.
            /// </summary>
            public bool           m_supported;
            /// <summary>
            /// Gates publishWorker; cleared for registered items not yet listed by the server and
            /// for placeholders once their ZBX_NOTSUPPORTED message is built.
            /// </summary>
            public bool           m_active;
            /// <summary>
            /// Counted in publishWorker ticks, one per second, so 30 means a send about every 30
            /// seconds; an active-check reply replaces the registered value.
            /// </summary>
            public int            m_interval;
            public int            m_intervalCounter;
            public string         m_stringValue;
            public long           m_intValue;
            public double         m_floatValue;
            public SampleIntEvent    m_onSampleInt;
            public SampleStringEvent m_onSampleString;
            public SampleFloatEvent  m_onSampleFloat;
            public string            m_description;
            public int               m_history;
            public int               m_trends;
            public string            m_units;
            public bool              m_perSec;

            public ZabbixItem(string key, string name, ZabbixItemType type, bool fromZabbix, 
                              SampleStringEvent onSampleStringEvent, SampleIntEvent onSampleIntEvent,
                              SampleFloatEvent onSampleFloatEvent,
                              string description,
                              string units, bool perSec,
                              int interval, int history, int trends)
            {
                m_name = name;
                m_key  = key;
                m_type = type;
                m_perSec = perSec;
                m_fromZabbix = fromZabbix;
                m_supported = false;
                m_active = true;
                m_interval = interval;
                m_intervalCounter = 0;
                m_stringValue = "";
                m_intValue    = 0;
                // Combining a null handler leaves the field null, so only the sampler passed for
                // this item's type ends up non-null.
                m_onSampleString += onSampleStringEvent;
                m_onSampleInt    += onSampleIntEvent;
                m_onSampleFloat  += onSampleFloatEvent;
                m_description   = description;
                m_history = history;
                m_trends  = trends;
                m_units   = units;
            }

            /// <summary>
            /// FLOAT items receive the delta converted to double, so 1.5 incremented by 2 gives
            /// 3.5; STRING and NONE items throw.
            /// </summary>
            public void incrementBy(long deltaValue)
            {
                switch (m_type)
                {
                    case ZabbixItemType.INT:   m_intValue   += deltaValue; break;
                    case ZabbixItemType.FLOAT: m_floatValue += deltaValue; break;
                    default: 
                        throw new ZabbixAgentArgumentException(string.Format(
                            "IncrementBy requires an numeric value. {0} is declared as {1}",
                            m_name, m_type));
                }
            }

        	/// <summary>
        	/// With push, the counter is set to the interval, so the next tick, which increments it
        	/// first, passes the threshold: with interval 60 the value goes out within a second
        	/// instead of up to a minute later.
        	/// </summary>
        	public void SetValue(long value, bool push)
            {
                switch (m_type)
                {
                    case ZabbixItemType.INT:   m_intValue   = value; break;
                    case ZabbixItemType.FLOAT: m_floatValue = value; break;
                    default:
                        throw new ZabbixAgentArgumentException(string.Format(
                            "SetValue requires an numeric value. {0} is declared as {1}",
                            m_name, m_type));
                }
                if (push) m_intervalCounter = m_interval;
            }

            public void SetValue(double value, bool push)
            {
                switch (m_type)
                {
                    // The cast truncates toward zero: 2.9 stores 2 and -2.9 stores -2.
                    case ZabbixItemType.INT:   m_intValue   = (long)value; break;
                    case ZabbixItemType.FLOAT: m_floatValue = value; break;
                    default:
                        throw new ZabbixAgentArgumentException(string.Format(
                            "SetValue requires an numeric value. {0} is declared as {1}",
                            m_name, m_type));
                }
                if (push) m_intervalCounter = m_interval;
            }

            public void SetValue(string value, bool push)
            {
                if (m_type != ZabbixItemType.STRING) 
                    throw new ZabbixAgentArgumentException(string.Format(
                        "{0} is declared as {1}. Value is string",
                        m_name, m_type));
                m_stringValue = value;
                if (push) m_intervalCounter = m_interval;
            }
        }


        public ZabbixAgent(string appName, string server, int port, string hostname, Logger logger, bool sendUnsupported)
        {
            init(appName, server, port, hostname, logger, sendUnsupported);
        }

        /// <summary>
        /// Same as the other constructor with sendUnsupported false, so placeholders for unknown
        /// keys are never reported back to the server.
        /// </summary>
        public ZabbixAgent(string appName, string server, int port, string hostname, Logger logger)
        {
            init(appName, server, port, hostname, logger, false);
        }

        /// <summary>
        /// Sends a Zabbix trap with data to host and key specified in agent creation
        /// </summary>
        /// <param name="key">Trap key</param>
        /// <param name="value">Trap data</param>
        /// <returns>True if data is successfully sent. Otherwise False</returns>
        public bool SendTrap(string key, string value)
        {
            // Shares the agent lock, so a trap waits for any publish or active-check cycle in
            // progress, including its network waits.
            lock (m_lock)
            {
                TcpClient tc = new TcpClient ();
                // Caps the payload: a 300-character value becomes its first 250 characters plus
                // "...", 253 in all.
                if (value.Length > 250) value = value.Substring(0, 250) + "...";

                string msg = string.Format("<req><host>{0}</host><key>{1}</key><data>{2}</data></req>", 
                                            base64Encode(m_hostname), 
                                            base64Encode(key), 
                                            base64Encode(value));


                byte[] data = System.Text.Encoding.UTF8.GetBytes(msg);
            
                // There is no catch, so connect or write errors reach the caller; the finally only
                // closes the client.
                try
                {
                    tc.Connect(m_server, m_port);
                    NetworkStream ns = tc.GetStream();
                    ns.Write(data, 0, data.Length);
            
                    string response;
                    // A false readAll (timeout, stop event or read error) gives false; otherwise
                    // success needs the reply's first line to start with OK.
                    if (readAll(ns, out response))
                    {
                        string[] respArray = response.Split("\n".ToCharArray());
                        if (respArray.Length < 1) return false;
                        return respArray[0].StartsWith("OK");
                    }
                    return false;
                }
                finally
                {
                    tc.Close();
                }
            }
        }

        public void init(string appName, string server, int port, string hostname, Logger logger, bool sendUnsupported)
        {
            // m_appName prefixes every item key and names the template files, so "My App" gives
            // keys such as My_App_queue.
            m_appName    = appName.Replace(" ", "_");
            m_server     = server;
            m_port       = port;
            m_hostname   = hostname;
            // The resolved hostname is sent as the host field of every message and in the
            // active-check request.
            if (string.IsNullOrEmpty(hostname))
                m_hostname = Environment.MachineName;
            // Created unsignaled; readAll abandons a pending read as soon as it is signaled.
            m_stopEvent  = new ManualResetEvent(false);
            m_itemsKey   = new Dictionary<string,ZabbixItem>(10);
            m_itemsName  = new Dictionary<string,ZabbixItem>(10);
            m_started    = false;
            m_logger     = logger;
            m_sendUnsupported = sendUnsupported;
        }

        /// <summary>
        /// Must be called before StartPublishing; a name that is already registered is silently
        /// ignored, keeping the first registration's callback and settings.
        /// </summary>
        public void RegisterStringVariable(string name, string description, int interval,
                                           int history, int trends,
                                           SampleStringEvent onSampleStringEvent)
        {
            lock (m_lock)
            {
                if (m_started) throw new ZabbixAgentException("Publish already started");
                if (m_itemsName.ContainsKey(name)) return;
                // For app name "svc" and name "queue" the key is "svc_queue"; processZabbixMsg
                // relies on this prefix to recognise the agent's own keys.
                string key = m_appName + "_" + name;
                ZabbixItem item = new ZabbixItem(key, name, ZabbixItemType.STRING, false,
                                                 onSampleStringEvent, null, null, description, null, false,
                                                 interval, history, trends);
                // Both maps hold the same object, so a value set by name is what publishWorker
                // later sends by key.
                m_itemsName[name] = item;
                m_itemsKey[key]   = item;
            }
        }

        /// <summary>
        /// units and perSecond are used only in the generated templates; the agent itself sends the
        /// raw stored value.
        /// </summary>
        public void RegisterIntVariable(string name, string description, string units, bool perSecond,
                                        int interval, int history, int trends,
                                        SampleIntEvent onSampleIntEvent)
        {
            lock (m_lock)
            {
                if (m_started) throw new ZabbixAgentException("Publish already started");
                if (m_itemsName.ContainsKey(name)) return;
                string key = m_appName + "_" + name;
                ZabbixItem item = new ZabbixItem(key, name, ZabbixItemType.INT, false, null, 
                                                 onSampleIntEvent, null, description, units, perSecond, 
                                                 interval, history, trends);
                m_itemsName[name] = item;
                m_itemsKey[key]   = item;
            }
        }

        /// <summary>
        /// Same as RegisterIntVariable, but the item stores a double that is formatted with
        /// invariant culture when sent.
        /// </summary>
        public void RegisterFloatVariable(string name, string description, string units, bool perSecond,
                                          int interval, int history, int trends,
                                          SampleFloatEvent onSampleFloatEvent)
        {
            lock (m_lock)
            {
                if (m_started) throw new ZabbixAgentException("Publish already started");
                if (m_itemsName.ContainsKey(name)) return;
                string key = m_appName + "_" + name;
                ZabbixItem item = new ZabbixItem(key, name, ZabbixItemType.FLOAT, false, null, null,
                                                 onSampleFloatEvent, description, units, perSecond,
                                                 interval, history, trends);
                m_itemsName[name] = item;
                m_itemsKey[key]   = item;
            }
        }

        /// <summary>
        /// Looks the variable up by registered name; the new value is sent on the item's next
        /// scheduled tick, not immediately.
        /// </summary>
        public void IncrementBy(string name, int deltaValue)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].incrementBy(deltaValue);
        }

        public void Increment(string name)
        {
            IncrementBy(name, 1);
        }

        public void Decrement(string name)
        {
            IncrementBy(name, -1);
        }

        public void DecrementBy(string name, int deltaValue)
        {
            // Negates the delta, so DecrementBy(name, 5) adds -5.
            IncrementBy(name, -deltaValue);
        }


        /// <summary>
        /// Binds to the item's long overload; a STRING or NONE item throws from ZabbixItem.
        /// </summary>
        public void SetValue(string name, int value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, false);
        }

        /// <summary>
        /// On an INT item the double is truncated; on a FLOAT item it is stored unchanged.
        /// </summary>
        public void SetValue(string name, double value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, false);
        }

        public void SetValue(string name, string value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, false);
        }

        /// <summary>
        /// Forces a send on the next publish tick; if the item has a sampler of its type, the
        /// sampler's result replaces the pushed value before sending.
        /// </summary>
        public void PushValue(string name, int value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, true);
        }

        public void PushValue(string name, double value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, true);
        }

        public void PushValue(string name, string value)
        {
            if (!m_itemsName.ContainsKey(name))
                throw new ZabbixAgentArgumentException(string.Format("Variable {0} is not registered in agent",
                                                       name));
            m_itemsName[name].SetValue(value, true);
        }

        /// <summary>
        /// Both template files are written before m_started is checked, so a second call rewrites
        /// them and then throws. Active checks run at once and then every 120 s; publishing starts
        /// 10 s later and ticks every second. Items stay unsupported, and so unsent, until an
        /// active-check reply is processed.
        /// </summary>
        public void StartPublishing()
        {
            lock (m_lock)
            {
                saveTemplatev1();
                saveTemplatev2();
                if (m_started) throw new ZabbixAgentException("Publish already started");
                m_started = true;
                m_activeChecksTimer = new Timer(activeChecksWorker, null, 0, 120000);
                m_publishTimer = new Timer(publishWorker, null, 10000, 1000);
            }
        }

        /// <summary>
        /// Reads until the server closes the connection. Each 1000-byte read gets its own 6-second
        /// wait; a timeout, the stop event or any exception returns false and discards partial
        /// data.
        /// </summary>
        bool readAll(NetworkStream ns, out string msg)
        {
            int recv;
            WaitHandle[] handles;
            handles = new WaitHandle[2];
            handles[0] = m_stopEvent;
            MemoryStream ms = new MemoryStream();
            msg = null;
            do
            {
                byte[] buffer = new byte[1000];
                try
                {
                    IAsyncResult arRead = ns.BeginRead(buffer, 0, 1000, null, null);
                    handles[1] = arRead.AsyncWaitHandle;
                    // WaitAny returns the lowest signaled index, so a set stop event wins even
                    // when data has also arrived.
                    int wait = WaitHandle.WaitAny(handles, 6000, false);
                    if (wait == WaitHandle.WaitTimeout) return false;  // Timeout
                    if (wait == 0x00) return false;   // Program stopped

                    // A zero-byte read means the peer closed the stream and ends the loop.
                    recv = ns.EndRead(arRead);
                    if (recv > 0) ms.Write(buffer, 0, recv);
                } catch
                {
                    return false;
                }
            } while (recv > 0);
            // Rewinds the buffer so the collected bytes are decoded from the start as UTF-8.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms, Encoding.UTF8);
            msg = sr.ReadToEnd();
            return true;
        }

        /// <summary>
        /// Parses the reply as newline-separated key:interval:third lines; the third field is not
        /// used. Any exception, such as a non-numeric interval, abandons the rest of the reply and
        /// the unsupported scan, but keeps changes already made.
        /// </summary>
        void processZabbixMsg(string msg)
        {
            lock (m_lock)
            {
                try
                {
                    ZabbixItem item;
                    string[] items = msg.Split("\n".ToCharArray());
                    foreach (string strItem in items)
                    {
                        if (strItem == "ZBX_EOF" || strItem == "") continue;
                        string[] data = strItem.Split(":".ToCharArray());
                        // Lines with any other number of colon-separated fields are skipped, so a
                        // key containing a colon is never matched.
                        if (data.Length == 3)
                        {
                            string key = data[0].Trim();
                            int refreshInterval = int.Parse(data[1].Trim());
                            // Keys without this application's prefix are ignored and create no
                            // placeholders.
                            if (key.StartsWith(m_appName + "_"))  // Our application variables
                            {
                                if (m_itemsKey.ContainsKey(key))
                                {
                                    item = m_itemsKey[key];
                                    // The counter is kept, so if it already exceeds a smaller new
                                    // interval the item is sent on the next tick: counter 20 with
                                    // new interval 10 becomes 21 and sends.
                                    item.m_interval = refreshInterval;
                                    // Placeholders stay unsupported, so they can only ever produce
                                    // ZBX_NOTSUPPORTED.
                                    if (!item.m_fromZabbix) item.m_supported = true;
                                    // Also reactivates placeholders deactivated after reporting
                                    // unsupported, so that report repeats after each reply.
                                    item.m_active = true;
                                }
                                else
                                {
                                    if (m_logger != null)
                                        m_logger.eprintf(SysLogLevel.SEV_WARNING,
                                                         "Zabbix server wants variable {0} but it is not registered in agent",
                                                         key);
                                    // Builds a placeholder whose name and key are the server key.
                                    // Example: server key "App_x" gives name and key "App_x". It has
                                    // type NONE and is never marked supported.
                                    item = new ZabbixItem(key, key, ZabbixItemType.NONE, true, null, null,
                                                          null, key, null, false, 999, 0, 0);
                                    // The key doubles as the name, so the scan below and later
                                    // lookups by name find the placeholder.
                                    m_itemsName[key] = item;
                                    m_itemsKey[key] = item;
                                }
                            }
                        }
                    }
                    // Search for items that are not supported by zabbix server
                    foreach (KeyValuePair<string, ZabbixItem> kvp in m_itemsName)
                    {
                        item = kvp.Value;
                        if (!item.m_fromZabbix && !item.m_supported)
                        {
                            if (m_logger != null)
                                m_logger.eprintf(SysLogLevel.SEV_WARNING,
                                                 "Agent has registered variable {0} but it is not supported in Zabbix server",
                                                 item.m_name);
                            item.m_active = false;
                        }
                    }
                } 
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs at start and every 120 s, sending a newline-terminated request with this host's
        /// name and handing the full reply to processZabbixMsg, which takes m_lock again on the
        /// same thread. Any failure is swallowed and item state stays as it was until the next run.
        /// </summary>
        void activeChecksWorker(object state)
        {
            try
            {
                lock (m_lock)
                {
                    TcpClient tc = new TcpClient();
                    string msg = string.Format("ZBX_GET_ACTIVE_CHECKS\n{0}\n", m_hostname);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(msg);

                    try
                    {
                        tc.Connect(m_server, m_port);
                        NetworkStream ns = tc.GetStream();
                        ns.Write(data, 0, data.Length);

                        string response;
                        if (readAll(ns, out response))
                        {
                            processZabbixMsg(response);
                        }
                    }
                    finally
                    {
                        tc.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every field on the wire is the base64 of its UTF-8 bytes; any exception, for example
        /// from a null string, yields an empty string instead.
        /// </summary>
        public string base64Encode(string data)
        {
            try
            {
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns null when there is nothing to send: a registered item not yet supported, or a
        /// placeholder when m_sendUnsupported is false.
        /// </summary>
        byte[] buildZabbixMsg(ZabbixItem i)
        {
            string msg = "";
            if (!i.m_supported)
            {
                // Only placeholders can be reported as ZBX_NOTSUPPORTED, and only when the agent
                // was built with sendUnsupported.
                if (i.m_fromZabbix && m_sendUnsupported)
                    msg = string.Format("<req><host>{0}</host><key>{1}</key>" + 
                                        "<data>{2}</data></req>",
                                        base64Encode(m_hostname), 
                                        base64Encode(i.m_key),
                                        base64Encode("ZBX_NOTSUPPORTED")
                                        );
            }
            else
            {
                switch (i.m_type)
                {
                    case ZabbixItemType.STRING: 
                        msg = string.Format("<req><host>{0}</host><key>{1}</key>" + 
                                            "<data>{2}</data></req>",
                                            base64Encode(m_hostname), 
                                            base64Encode(i.m_key),
                                            base64Encode(i.m_stringValue)
                                            );
                        break;
                    case ZabbixItemType.INT:
                        msg = string.Format("<req><host>{0}</host><key>{1}</key>" +
                                            "<data>{2}</data></req>",
                                            base64Encode(m_hostname),
                                            base64Encode(i.m_key),
                                            base64Encode(i.m_intValue.ToString())
                                            );
                        break;
                    case ZabbixItemType.FLOAT:
                        msg = string.Format("<req><host>{0}</host><key>{1}</key>" +
                                            "<data>{2}</data></req>",
                                            base64Encode(m_hostname),
                                            base64Encode(i.m_key),
                                            base64Encode(i.m_floatValue.ToString(
                                                         CultureInfo.InvariantCulture))
                                            );
                        break;
                }
            }
            if (msg == "") return null;
            return System.Text.Encoding.UTF8.GetBytes(msg);
        }

        /// <summary>
        /// For each active item, advances the counter; when it reaches the interval, samples,
        /// builds and sends the value on a new connection. An exception aborts the tick: the
        /// failing item's counter was already reset, so it waits a full interval, and items after
        /// it are not advanced this tick.
        /// </summary>
        void publishWorker(object state)
        {
            try
            {
                lock (m_lock)
                {
                    foreach (KeyValuePair<string, ZabbixItem> kvp in m_itemsKey)
                    {
                        ZabbixItem i = kvp.Value;
                        if (i.m_active)
                        {
                            i.m_intervalCounter++;
                            // With interval 5 the counter runs 1 to 5 and the item is sent on
                            // every fifth tick; an interval of 0 or less sends on every tick.
                            if (i.m_intervalCounter >= i.m_interval)
                            {
                                i.m_intervalCounter = 0;
                                if (i.m_onSampleInt != null || i.m_onSampleString != null
                                    || i.m_onSampleFloat != null)
                                {
                                    // Only the sampler matching the item's type is called; its
                                    // result overwrites any value set or pushed since the last
                                    // send.
                                    if (i.m_onSampleInt != null && i.m_type == ZabbixItemType.INT)
                                        i.m_intValue = i.m_onSampleInt(i.m_name);
                                    else if (i.m_onSampleFloat != null && i.m_type == ZabbixItemType.FLOAT)
                                        i.m_floatValue = i.m_onSampleFloat(i.m_name);
                                    else if (i.m_onSampleString != null && i.m_type == ZabbixItemType.STRING)
                                        i.m_stringValue = i.m_onSampleString(i.m_name);
                                }
                                byte[] data = buildZabbixMsg(i);
                                if (data != null)
                                {
                                    // Deactivating here makes a placeholder send ZBX_NOTSUPPORTED
                                    // once per active-check reply.
                                    if (!i.m_supported && i.m_fromZabbix) i.m_active = false;
                                    TcpClient tc = new TcpClient();
                                    try
                                    {
                                        tc.Connect(m_server, m_port);
                                        NetworkStream ns = tc.GetStream();
                                        ns.Write(data, 0, data.Length);
                                        string response;
                                        // The reply is read and discarded; a false result is not
                                        // reported.
                                        readAll(ns, out response);
                                    }
                                    finally
                                    {
                                        tc.Close();
                                    }
                                } // if (data != null)
                            }
                        }
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Overwrites zabbix_templv1_&lt;app&gt;.xml in the current working directory. On the first
        /// StartPublishing call no reply has been processed, so it lists registered items with
        /// their registered intervals.
        /// </summary>
        void saveTemplatev1()
        {
            using (StreamWriter sw = new StreamWriter(string.Format("zabbix_templv1_{0}.xml", 
                                                      m_appName), false, 
                                                      System.Text.Encoding.UTF8)) 
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                // The header comment uses the product name and file version of the assembly
                // containing this class.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location);
                if (fvi != null)
                    sw.WriteLine ("<!-- Zabbix template version 1.0 generated by {0} v{1} -->",
                                  fvi.ProductName, fvi.FileVersion);
                sw.WriteLine("<zabbix_export version=\"1.0\" date=\"{0}\" time=\"{1}\">",
                             DateTime.Now.ToString("MM.dd.yy"),
                             DateTime.Now.ToString("HH.mm"));
                sw.WriteLine("<hosts>\n");
                sw.WriteLine("<host name=\"Template_App_{0}\">\n<port>10050</port>\n<status>3</status>",
                             m_appName);
                sw.WriteLine("<groups>\n\t<group>Templates</group>\n</groups>");
                sw.WriteLine("<items>");
                foreach (ZabbixItem i in m_itemsKey.Values)
                {
                    // Maps item types to numeric value_type codes: FLOAT 0, STRING 1, INT 3; NONE
                    // keeps the default 1.
                    int value_type = 1;
                    switch (i.m_type)
                    {
                        case ZabbixItemType.INT: value_type = 3; break;
                        case ZabbixItemType.STRING: value_type = 1; break;
                        case ZabbixItemType.FLOAT: value_type = 0; break;
                    }
                    sw.WriteLine("\t<item type=\"7\" key=\"{0}\" value_type=\"{1}\">", i.m_key,
                                value_type);
                    // An empty description falls back to the item name.
                    sw.WriteLine("\t\t<description>{0}</description>",
                                 i.m_description.Length > 0 ? i.m_description : i.m_name);
                    sw.WriteLine("\t\t<delay>{0}</delay>", i.m_interval);
                    sw.WriteLine("\t\t<history>{0}</history>", i.m_history);
                    sw.WriteLine("\t\t<trends>{0}</trends>", i.m_trends);
                    if (!string.IsNullOrEmpty(i.m_units))
                        sw.WriteLine("\t\t<units>{0}</units>", i.m_units);
                    // delta is written only for per-second items; other items omit the element.
                    if (i.m_perSec) sw.WriteLine("\t\t<delta>1</delta>");
                    sw.WriteLine("\t\t<snmp_port>161</snmp_port>");
                    sw.WriteLine("\t\t<applications>");
                    sw.WriteLine("\t\t\t<application>{0}</application>", m_appName);
                    sw.WriteLine("\t\t</applications>");
                    sw.WriteLine("\t</item>");
                }
                sw.WriteLine("</items>");
                sw.WriteLine("</host>");
                sw.WriteLine("</hosts>\n");
                sw.WriteLine("</zabbix_export>");
            }
        }

        /// <summary>
        /// Writes the same items as saveTemplatev1 in the 2.0 export layout to
        /// zabbix_templv2_&lt;app&gt;.xml; the application name here is a fixed literal and the
        /// date uses the round-trip ("O") format.
        /// </summary>
        void saveTemplatev2()
        {
            using (StreamWriter sw = new StreamWriter(string.Format("zabbix_templv2_{0}.xml",
                                                      m_appName), false,
                                                      System.Text.Encoding.UTF8)) 
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location);
                if (fvi != null)
                    sw.WriteLine ("<!-- Zabbix template version 2.0 generated by {0} v{1} -->",
                                  fvi.ProductName, fvi.FileVersion);
                sw.WriteLine("<zabbix_export>");
                sw.WriteLine("\t<version>2.0</version>");
                sw.WriteLine("\t<date>{0}</date>", DateTime.Now.ToString("O"));
                sw.WriteLine("\t<groups>");
                sw.WriteLine("\t\t<group>");
                sw.WriteLine("\t\t\t<name>Templates</name>");
                sw.WriteLine("\t\t</group>");
                sw.WriteLine("\t</groups>");
                sw.WriteLine("\t<templates>");
                sw.WriteLine("\t\t<template>");
                sw.WriteLine("\t\t\t<template>Template_App_{0}</template>", m_appName);
                sw.WriteLine("\t\t\t<name>Template_App_{0}</name>", m_appName);
                sw.WriteLine("\t\t\t<groups>");
                sw.WriteLine("\t\t\t\t<group>");
                sw.WriteLine("\t\t\t\t\t<name>Templates</name>");
                sw.WriteLine("\t\t\t\t</group>");
                sw.WriteLine("\t\t\t</groups>");
                sw.WriteLine("\t\t\t<applications>");
                sw.WriteLine("\t\t\t\t<application>");
                sw.WriteLine("\t\t\t\t\t<name>OES</name>");
                sw.WriteLine("\t\t\t\t</application>");
                sw.WriteLine("\t\t\t</applications>");
                sw.WriteLine("\t\t\t<items>");
                foreach (ZabbixItem i in m_itemsKey.Values)
                {
                    int value_type = 1;
                    switch (i.m_type)
                    {
                        case ZabbixItemType.INT: value_type = 3; break;
                        case ZabbixItemType.STRING: value_type = 1; break;
                        case ZabbixItemType.FLOAT: value_type = 0; break;
                    }
                    sw.WriteLine("\t\t\t\t<item>");
                    sw.WriteLine("\t\t\t\t\t<name>{0}</name>", i.m_name);
                    sw.WriteLine("\t\t\t\t\t<type>7</type>");
                    sw.WriteLine("\t\t\t\t\t<snmp_community/>");
                    sw.WriteLine("\t\t\t\t\t<multiplier>0</multiplier>");
                    sw.WriteLine("\t\t\t\t\t<snmp_oid/>");
                    sw.WriteLine("\t\t\t\t\t<key>{0}</key>", i.m_key);
                    sw.WriteLine("\t\t\t\t\t<delay>{0}</delay>", i.m_interval);
                    sw.WriteLine("\t\t\t\t\t<history>{0}</history>", i.m_history);
                    sw.WriteLine("\t\t\t\t\t<trends>{0}</trends>", i.m_trends);
                    sw.WriteLine("\t\t\t\t\t<status>0</status>");
                    sw.WriteLine("\t\t\t\t\t<value_type>{0}</value_type>", value_type);
                    // Empty fields are written as self-closing elements, and delta is always
                    // present: 1 for per-second items, 0 otherwise.
                    if (!string.IsNullOrEmpty(i.m_units))
                        sw.WriteLine("\t\t\t\t\t<units>{0}</units>", i.m_units);
                    else sw.WriteLine("\t\t\t\t\t<units/>");

                    if (i.m_perSec) sw.WriteLine("\t\t\t\t\t<delta>1</delta>");
                    else sw.WriteLine("\t\t\t\t\t<delta>0</delta>");
                    sw.WriteLine("\t\t\t\t\t<snmpv3_securityname/>");
                    sw.WriteLine("\t\t\t\t\t<snmpv3_securitylevel>0</snmpv3_securitylevel>");
                    sw.WriteLine("\t\t\t\t\t<snmpv3_authpassphrase/>");
                    sw.WriteLine("\t\t\t\t\t<snmpv3_privpassphrase/>");
                    sw.WriteLine("\t\t\t\t\t<formula>1</formula>");
                    sw.WriteLine("\t\t\t\t\t<delay_flex/>");
                    sw.WriteLine("\t\t\t\t\t<params/>");
                    sw.WriteLine("\t\t\t\t\t<ipmi_sensor/>");
                    sw.WriteLine("\t\t\t\t\t<data_type>0</data_type>");
                    sw.WriteLine("\t\t\t\t\t<authtype>0</authtype>");
                    sw.WriteLine("\t\t\t\t\t<username/>");
                    sw.WriteLine("\t\t\t\t\t<password/>");
                    sw.WriteLine("\t\t\t\t\t<publickey/>");
                    sw.WriteLine("\t\t\t\t\t<privatekey/>");
                    sw.WriteLine("\t\t\t\t\t<port/>");
                    sw.WriteLine("\t\t\t\t\t<description>{0}</description>", 
                                i.m_description.Length > 0 ? i.m_description : i.m_name);
                    sw.WriteLine("\t\t\t\t\t<inventory_link>0</inventory_link>");
                    sw.WriteLine("\t\t\t\t\t<applications/>");
                    sw.WriteLine("\t\t\t\t\t<valuemap/>");
                    sw.WriteLine("\t\t\t\t</item>");
                }
                sw.WriteLine("\t\t\t</items>");
                sw.WriteLine("\t\t</template>");
                sw.WriteLine("\t</templates>");
                sw.WriteLine("</zabbix_export>");
            }
        }

        /// <summary>
        /// Takes m_lock, so it waits for a running publish or active-check cycle to finish before
        /// disposing whichever timers exist.
        /// </summary>
        void Deinit()
        {
            lock (m_lock)
            {
                if (perSecTimer != null) perSecTimer.Dispose();
                if (m_publishTimer != null) m_publishTimer.Dispose();
                if (m_activeChecksTimer != null) m_activeChecksTimer.Dispose();
            }
        }
        #region IDisposable Members

        /// <summary>
        /// Both Dispose and the finalizer end in Deinit; SuppressFinalize keeps the finalizer from
        /// running it again after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize ( this );
        }

        private void Dispose(bool disposing)
        {
            Deinit();
        }

        ~ZabbixAgent()
        {
            Dispose(false);
        }

        #endregion

        private Timer              m_publishTimer;
        private Timer              m_activeChecksTimer;
        private string             m_server;
        private int                m_port;
        private string             m_hostname;
        private ManualResetEvent   m_stopEvent;
        /// <summary>
        /// Keyed by full key (app prefix plus name); publishWorker and both template writers
        /// iterate this map.
        /// </summary>
        private Dictionary<string, ZabbixItem> m_itemsKey;
        /// <summary>
        /// Keyed by registered name, or by key for placeholders; used by the setters and the
        /// unsupported scan.
        /// </summary>
        private Dictionary<string, ZabbixItem> m_itemsName;
        private bool               m_started;
        private Logger             m_logger;
        private bool               m_sendUnsupported;
        private string             m_appName;
        private Timer perSecTimer;
        /// <summary>
        /// Taken by registration, StartPublishing, SendTrap, both timer workers, processZabbixMsg
        /// and Deinit.
        /// </summary>
        private object m_lock = new object();
    }
}
