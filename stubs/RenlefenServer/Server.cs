// Stand-in for the market-data server: accepts connections on 127.0.0.1, tells protocol V1 from
// V2 by the first byte the client sends, and plays the updates of a table to its subscribers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RenlefenServer
{
    public class Server
    {
        public readonly DataStore Store;
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();
        private readonly List<Session> m_sessions = new List<Session>();

        /// <summary>
        /// Tests only. Nonzero: V1 cuts each message in chunks of this many bytes, sent as one
        /// group (the chunk count in the first header, later headers without it).
        /// </summary>
        public int V1GroupChunk;

        /// <summary>
        /// Tests only. Head lines (each ending in CRLF) that V1 adds to its replies after the cookie.
        /// </summary>
        public string V1HeadLines = "";

        /// <summary>
        /// Tests only. V2 tables carry the difference-encoded flag; records still list all their
        /// non-empty cells, so only tables without empty cells read the same.
        /// </summary>
        public bool V2DiffTables;

        public Server(string dataDir)
        {
            Store = new DataStore(dataDir);
        }

        /// <summary>
        /// Listens on the port (0 = a free one) and returns it. On a compressed port V1 sends
        /// everything as one zlib stream and V2 compresses its tables.
        /// </summary>
        public int Start(int port, bool compressed)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            lock (m_listeners)
                m_listeners.Add(listener);
            new Thread(() => accept(listener, compressed)) { IsBackground = true, Name = "accept" }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void accept(TcpListener listener, bool compressed)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => serve(client, compressed)) { IsBackground = true, Name = "session" }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void serve(TcpClient client, bool compressed)
        {
            Session session = null;
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var first = stream.ReadByte();
                if (first == -1)
                    return;
                if (first == 1)
                    session = new V1Session(this, client, compressed);
                else
                    session = new V2Session(this, client, compressed);
                lock (m_sessions)
                    m_sessions.Add(session);
                session.Run((byte)first);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("RenlefenServer: " + e);
            }
            finally
            {
                if (session != null)
                {
                    session.Close();
                    lock (m_sessions)
                        m_sessions.Remove(session);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Tells every client the server goes away, then closes all connections and listeners.
        /// </summary>
        public void Stop()
        {
            lock (m_listeners)
            {
                foreach (var l in m_listeners)
                    l.Stop();
                m_listeners.Clear();
            }
            List<Session> sessions;
            lock (m_sessions)
                sessions = new List<Session>(m_sessions);
            foreach (var s in sessions)
            {
                try
                {
                    s.SendShutdown();
                }
                catch
                {
                }
                s.Close();
            }
        }
    }

    /// <summary>
    /// A subscription of a session: its own copy of the table and the thread playing updates.
    /// </summary>
    public class ServerSubscription
    {
        public int Id;
        public Table Table;
        public Thread Player;
        public volatile bool Active = true;
        public readonly Dictionary<string, ulong> Dictionary = new Dictionary<string, ulong>();
    }

    public abstract class Session
    {
        protected readonly Server m_server;
        protected readonly TcpClient m_client;
        protected readonly Stream m_stream;
        protected readonly bool m_compressed;
        protected readonly object m_sendLock = new object();
        protected readonly Dictionary<int, ServerSubscription> m_subs = new Dictionary<int, ServerSubscription>();
        protected volatile bool m_closed;
        protected bool m_loggedIn;

        protected Session(Server server, TcpClient client, bool compressed)
        {
            m_server = server;
            m_client = client;
            m_stream = client.GetStream();
            m_compressed = compressed;
        }

        public abstract void Run(byte first);
        public abstract void SendShutdown();
        protected abstract void SendUpdate(ServerSubscription sub, int type, uint recId, int[] fields, object[] row);
        protected abstract void SendReload(ServerSubscription sub);

        public virtual void Close()
        {
            m_closed = true;
            lock (m_subs)
            {
                foreach (var s in m_subs.Values)
                    s.Active = false;
            }
            m_client.Close();
        }

        protected void ReadFully(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                var n = m_stream.Read(buf, offset, count);
                if (n <= 0)
                    throw new IOException("Client closed");
                offset += n;
                count -= n;
            }
        }

        protected ServerSubscription AddSubscription(int id, Table table)
        {
            var sub = new ServerSubscription { Id = id, Table = table };
            lock (m_subs)
                m_subs[id] = sub;
            return sub;
        }

        protected void StartPlayer(ServerSubscription sub, string prl)
        {
            var lines = m_server.Store.LoadUpdates(prl);
            sub.Player = new Thread(() => play(sub, lines)) { IsBackground = true, Name = "player" };
            sub.Player.Start();
        }

        protected void RemoveSubscription(int id)
        {
            lock (m_subs)
            {
                ServerSubscription sub;
                if (m_subs.TryGetValue(id, out sub))
                {
                    sub.Active = false;
                    m_subs.Remove(id);
                }
            }
        }

        /// <summary>
        /// Plays the update lines of the table to one subscriber: new (0), change (1), delete
        /// (2) and reload, applying each to the subscriber's copy of the table.
        /// </summary>
        private void play(ServerSubscription sub, List<string[]> lines)
        {
            try
            {
                foreach (var l in lines)
                {
                    if (!sub.Active || m_closed)
                        return;
                    var t = sub.Table;
                    switch (l[0])
                    {
                        case "wait":
                            Thread.Sleep(int.Parse(l[1]));
                            break;
                        case "new":
                        {
                            var id = uint.Parse(l[1]);
                            var row = m_server.Store.ParseRow(t, l, 2);
                            t.Rows[id] = row;
                            var fields = new List<int>();
                            for (var i = 0; i < row.Length; i++)
                                if (row[i] != null)
                                    fields.Add(i);
                            SendUpdate(sub, 0, id, fields.ToArray(), row);
                            break;
                        }
                        case "change":
                        {
                            var id = uint.Parse(l[1]);
                            object[] row;
                            if (!t.Rows.TryGetValue(id, out row))
                                break;
                            var fields = new List<int>();
                            for (var i = 2; i < l.Length; i++)
                            {
                                var eq = l[i].IndexOf('=');
                                var idx = t.Fields.FindIndex(f => f.Name == l[i].Substring(0, eq));
                                if (idx == -1)
                                    continue;
                                row[idx] = DataStore.Parse(t.Fields[idx], l[i].Substring(eq + 1));
                                fields.Add(idx);
                            }
                            SendUpdate(sub, 1, id, fields.ToArray(), row);
                            break;
                        }
                        case "delete":
                        {
                            var id = uint.Parse(l[1]);
                            if (t.Rows.Remove(id))
                                SendUpdate(sub, 2, id, new int[0], null);
                            break;
                        }
                        case "reload":
                            SendReload(sub);
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
