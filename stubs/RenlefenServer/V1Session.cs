// Stand-in for the market-data server, protocol V1: 20-byte frame headers, text commands and
// reply heads with binary bodies; on a compressed port all output is one zlib stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace RenlefenServer
{
    public class V1Session : Session
    {
        private uint m_msgId;
        private readonly ZLibSyncWriter m_zlib;
        private System.Threading.Timer m_keepAlive;

        public V1Session(Server server, TcpClient client, bool compressed) : base(server, client, compressed)
        {
            if (compressed)
                m_zlib = new ZLibSyncWriter(m_stream);
        }

        /// <summary>
        /// Frame header: u16 count, u32 length, u16 checksum, u16 flags (bit 1 first, bit 2
        /// last), u16 0, u32 message id, u32 0; chunks of one message share its id.
        /// </summary>
        public override void Run(byte first)
        {
            var header = new byte[20];
            var parts = new Dictionary<uint, MemoryStream>();
            header[0] = first;
            m_keepAlive = new System.Threading.Timer(keepAlive, null, 5000, 5000);
            ReadFully(header, 1, 19);
            while (true)
            {
                var len = (int)BitConverter.ToUInt32(header, 2);
                if (len < 0 || len > 65536)
                    throw new IOException("Bad length");
                var flags = BitConverter.ToUInt16(header, 8);
                var mid = BitConverter.ToUInt32(header, 12);
                var data = new byte[len];
                ReadFully(data, 0, len);
                MemoryStream ms;
                if (!parts.TryGetValue(mid, out ms))
                    parts[mid] = ms = new MemoryStream();
                ms.Write(data, 0, len);
                if ((flags & 2) != 0)
                {
                    parts.Remove(mid);
                    handle(Encoding.Default.GetString(ms.ToArray()));
                }
                ReadFully(header, 0, 20);
            }
        }

        private static string decode(string prl)
        {
            return prl.Replace("%20%", " ").Replace("%25%", "%");
        }

        private void handle(string text)
        {
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var cmd = lines[0];
            var cookie = "0";
            var accept = "table";
            foreach (var l in lines)
            {
                if (l.StartsWith("cookie:"))
                    cookie = l.Substring(7).Trim();
                else if (l.StartsWith("accept:"))
                    accept = l.Substring(7).Trim();
            }
            var words = cmd.Split(' ');
            switch (words[0])
            {
                case "LOGIN":
                    if (words.Length >= 4 && m_server.Store.CheckLogin(words[2], pw => pw == words[3]))
                    {
                        m_loggedIn = true;
                        reply("200 OK", cookie, null);
                    }
                    else
                    {
                        reply("401 \"Invalid user name or password\"", cookie, null);
                    }
                    return;
                case "GET":
                    if (m_loggedIn)
                        get(decode(words[1]), accept, cookie);
                    else
                        reply("401 \"Not logged in\"", cookie, null);
                    return;
                case "SUBSCRIBE":
                {
                    var prl = decode(words[1]);
                    var t = m_loggedIn ? m_server.Store.LoadTable(prl) : null;
                    if (t == null)
                    {
                        reply(m_loggedIn ? "404 \"Unknown path: " + prl + "\"" : "401 \"Not logged in\"", cookie, null);
                        return;
                    }
                    var sub = AddSubscription(int.Parse(words[2]), t);
                    reply("200 OK", cookie, tableBody(t));
                    StartPlayer(sub, prl);
                    return;
                }
                case "UNSUBSCRIBE":
                    RemoveSubscription(int.Parse(words[1]));
                    reply("200 OK", cookie, null);
                    return;
                default:
                    reply("400 \"Unknown command\"", cookie, null);
                    return;
            }
        }

        private void get(string prl, string accept, string cookie)
        {
            if (prl.EndsWith("#fs"))
            {
                var t = m_server.Store.LoadTable(prl.Substring(0, prl.Length - 3));
                if (t == null)
                    reply("404 \"Unknown path: " + prl + "\"", cookie, null);
                else
                    reply("200 OK", cookie, fieldSetBody(t));
                return;
            }
            if (accept == "table")
            {
                var t = m_server.Store.LoadTable(prl);
                if (t == null)
                    reply("404 \"Unknown path: " + prl + "\"", cookie, null);
                else
                    reply("200 OK", cookie, tableBody(t));
                return;
            }
            var xml = m_server.Store.LoadNews(prl);
            if (xml == null)
                reply("404 \"Unknown item: " + prl + "\"", cookie, null);
            else if (accept == "xml")
                reply("200 OK", cookie, Encoding.UTF8.GetBytes(xml));
            else
                reply("200 OK", cookie, Encoding.Default.GetBytes(DataStore.NewsText(xml)));
        }

        /// <summary>
        /// Per field: u32, u16 argument count, arguments {u16 kind, u16 value type, u32 length,
        /// value}: 0 name, 1 flags, 2 key number, 3 sort number, 4 type, 5 length.
        /// </summary>
        private static byte[] fieldSetBody(Table t)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            var keyNum = 0;
            foreach (var f in t.Fields)
            {
                w.Write(0);
                w.Write((ushort)6);
                var name = Encoding.Default.GetBytes(f.Name + "\0");
                w.Write((ushort)0); w.Write((ushort)7); w.Write((uint)name.Length); w.Write(name);
                w.Write((ushort)1); w.Write((ushort)3); w.Write(4u); w.Write((uint)((f.Hidden ? 1 : 0) | (f.Key ? 2 : 0)));
                w.Write((ushort)2); w.Write((ushort)2); w.Write(2u); w.Write((ushort)(f.Key ? keyNum++ : 0));
                w.Write((ushort)3); w.Write((ushort)2); w.Write(2u); w.Write((ushort)0);
                w.Write((ushort)4); w.Write((ushort)2); w.Write(2u); w.Write((ushort)f.Type);
                w.Write((ushort)5); w.Write((ushort)3); w.Write(4u); w.Write((uint)f.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Records {u32 id, u16 field count, fields} after 4 bytes.
        /// </summary>
        private static byte[] tableBody(Table t)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            foreach (var row in t.Rows)
            {
                var fields = new List<int>();
                for (var i = 0; i < row.Value.Length; i++)
                    if (row.Value[i] != null)
                        fields.Add(i);
                w.Write(row.Key);
                writeFields(w, t, fields.ToArray(), row.Value);
            }
            return ms.ToArray();
        }

        private static void writeFields(BinaryWriter w, Table t, int[] fields, object[] row)
        {
            w.Write((ushort)fields.Length);
            foreach (var i in fields)
            {
                w.Write((ushort)i);
                writeValue(w, t.Fields[i], row[i]);
            }
        }

        /// <summary>
        /// Value: u16 type, u32 length, bytes. Numbers little-endian, decimals as doubles,
        /// strings with a NUL, date and time as 8 bytes (year u16, month, day, hour, minute,
        /// second, centiseconds; 255 marks a missing date or time).
        /// </summary>
        private static void writeValue(BinaryWriter w, FieldDef f, object v)
        {
            switch (DataStore.TypeNames[f.Type])
            {
                case "Bool":
                    w.Write((ushort)0); w.Write(1u); w.Write((byte)((bool)v ? 1 : 0));
                    break;
                case "UInt8":
                    w.Write((ushort)1); w.Write(1u); w.Write((byte)(long)v);
                    break;
                case "UInt16":
                    w.Write((ushort)2); w.Write(2u); w.Write((ushort)(long)v);
                    break;
                case "UInt32":
                    w.Write((ushort)3); w.Write(4u); w.Write((uint)(long)v);
                    break;
                case "Int16":
                    w.Write((ushort)4); w.Write(2u); w.Write((short)(long)v);
                    break;
                case "Int32":
                    w.Write((ushort)5); w.Write(4u); w.Write((int)(long)v);
                    break;
                case "Decimal":
                    w.Write((ushort)6); w.Write(8u); w.Write((double)(decimal)v);
                    break;
                case "Timestamp":
                case "Date":
                case "Time":
                {
                    var d = (DateTime)v;
                    var name = DataStore.TypeNames[f.Type];
                    w.Write((ushort)8); w.Write(8u);
                    if (name == "Time")
                        w.Write((short)-1);
                    else
                        w.Write((short)d.Year);
                    w.Write((byte)d.Month); w.Write((byte)d.Day);
                    if (name == "Date")
                    {
                        w.Write((byte)255); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)d.Hour); w.Write((byte)d.Minute); w.Write((byte)d.Second); w.Write((byte)(d.Millisecond / 10));
                    }
                    break;
                }
                default:
                {
                    var s = v as string[];
                    var b = Encoding.Default.GetBytes((s != null ? string.Join(",", s) : (string)v) + "\0");
                    w.Write((ushort)7); w.Write((uint)b.Length); w.Write(b);
                    break;
                }
            }
        }

        private void reply(string head, string cookie, byte[] body)
        {
            send(head + "\r\ncookie:" + cookie + "\r\n" + m_server.V1HeadLines + "\r\n", body);
        }

        protected override void SendUpdate(ServerSubscription sub, int type, uint recId, int[] fields, object[] row)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((ushort)type);
            w.Write(recId);
            writeFields(w, sub.Table, fields, row);
            send("602 Update\r\ncookie:" + sub.Id + "\r\n\r\n", ms.ToArray());
        }

        protected override void SendReload(ServerSubscription sub)
        {
            send("601 Reload\r\ncookie:" + sub.Id + "\r\n\r\n", tableBody(sub.Table));
        }

        /// <summary>
        /// V1 has no ping: an update without records to each subscription keeps the client's
        /// inactivity timeout from tripping.
        /// </summary>
        private void keepAlive(object state)
        {
            List<int> ids;
            lock (m_subs)
                ids = new List<int>(m_subs.Keys);
            try
            {
                foreach (var id in ids)
                    send("602 Update\r\ncookie:" + id + "\r\n\r\n", new byte[4]);
            }
            catch
            {
            }
        }

        public override void Close()
        {
            if (m_keepAlive != null)
                m_keepAlive.Dispose();
            base.Close();
        }

        public override void SendShutdown()
        {
            send("700 \"Server shutting down\"\r\n\r\n", null);
        }

        /// <summary>
        /// Sends head and body in frames of at most 2000 bytes (or one group of V1GroupChunk-byte
        /// chunks), flags 3 single, 1 first, 0 middle, 2 last.
        /// </summary>
        private void send(string head, byte[] body)
        {
            var h = Encoding.Default.GetBytes(head);
            var data = new byte[h.Length + (body == null ? 0 : body.Length)];
            h.CopyTo(data, 0);
            if (body != null)
                body.CopyTo(data, h.Length);
            lock (m_sendLock)
            {
                if (m_closed)
                    return;
                var id = ++m_msgId;
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                var pos = 0;
                var size = m_server.V1GroupChunk != 0 ? m_server.V1GroupChunk : 2000;
                var chunks = m_server.V1GroupChunk != 0 ? (data.Length + size - 1) / size : 1;
                do
                {
                    var n = Math.Min(size, data.Length - pos);
                    var flags = (pos == 0 ? 1 : 0) | (pos + n == data.Length ? 2 : 0);
                    if (pos == 0 || chunks == 1)
                        w.Write((ushort)chunks);
                    w.Write((uint)n);
                    w.Write((ushort)0);
                    w.Write((ushort)flags);
                    w.Write((ushort)0);
                    w.Write(id);
                    w.Write(0u);
                    w.Write(data, pos, n);
                    pos += n;
                } while (pos < data.Length);
                w.Flush();
                if (m_zlib != null)
                    m_zlib.WriteFlushed(ms.ToArray());
                else
                    m_stream.Write(ms.ToArray(), 0, (int)ms.Length);
            }
        }
    }
}
