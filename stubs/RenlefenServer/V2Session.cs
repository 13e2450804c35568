// Stand-in for the market-data server, protocol V2: binary frames carrying variable-length
// numbers; login, field set, snapshot and text gets, subscriptions with updates, pings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RenlefenServer
{
    public class V2Session : Session
    {
        private static readonly DateTime EpochUtc = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime EpochLocal = new DateTime(2012, 1, 1);
        private int m_mid;
        private Timer m_pinger;
        private int m_pingSeq;

        public V2Session(Server server, TcpClient client, bool compressed) : base(server, client, compressed)
        {
        }

        /// <summary>
        /// Reads frames: header byte (flags 0xC0 single, 0x80 first, 0x40 last; 0x20 two-byte
        /// length; low nibble the type), length, a message id byte for split messages, payload.
        /// </summary>
        public override void Run(byte first)
        {
            var parts = new Dictionary<int, MemoryStream>();
            var hdr = new byte[3];
            int b = first;
            m_pinger = new Timer(ping, null, 2000, 2000);
            while (true)
            {
                var flags = b & 0xC0;
                var type = b & 0x0F;
                if (type == 15)
                {
                    ReadFully(hdr, 0, 1);
                    type = hdr[0];
                }
                ReadFully(hdr, 0, (b & 0x20) != 0 ? 2 : 1);
                var len = (b & 0x20) != 0 ? hdr[0] | (hdr[1] << 8) : hdr[0];
                var mid = -1;
                if (flags != 0xC0)
                {
                    ReadFully(hdr, 0, 1);
                    mid = hdr[0] & 0x7F;
                }
                var payload = new byte[len];
                ReadFully(payload, 0, len);

                if (mid == -1)
                {
                    handle(type, new V2Reader(payload));
                }
                else
                {
                    MemoryStream ms;
                    if (!parts.TryGetValue(mid, out ms))
                        parts[mid] = ms = new MemoryStream();
                    ms.Write(payload, 0, len);
                    if ((flags & 0x40) != 0)
                    {
                        parts.Remove(mid);
                        handle(type, new V2Reader(ms.ToArray()));
                    }
                }

                b = m_stream.ReadByte();
                if (b == -1)
                    return;
            }
        }

        public override void Close()
        {
            if (m_pinger != null)
                m_pinger.Dispose();
            base.Close();
        }

        private void handle(int type, V2Reader r)
        {
            switch (type)
            {
                case 5: // hello
                    if (!Encoding.ASCII.GetString(r.Data).StartsWith("SIXPV2001"))
                        throw new IOException("Bad hello");
                    break;
                case 0:
                    login(r);
                    break;
                case 2:
                    get(r);
                    break;
                case 3:
                    subscribe(r);
                    break;
                case 4:
                {
                    var id = (int)r.GetUInt();
                    RemoveSubscription(id);
                    var w = new V2Writer();
                    w.AddUInt((ulong)id);
                    send(4, w);
                    break;
                }
                case 6: // ping response
                    break;
            }
        }

        private static string sha1(string s)
        {
            using (var sha = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        private void login(V2Reader r)
        {
            var id = r.GetUInt();
            r.GetUInt();
            var user = r.GetString();
            var hash = r.GetString();
            var w = new V2Writer();
            w.AddUInt(id);
            if (m_server.Store.CheckLogin(user, pw => sha1(pw) == hash))
            {
                m_loggedIn = true;
                w.AddUInt(0);
                w.AddUInt(0);
                w.AddInt((long)(DateTime.UtcNow.AddDays(1) - EpochUtc).TotalMilliseconds);
                w.AddUInt(1); // password login
            }
            else
            {
                w.AddUInt(1);
                w.AddString("Invalid user name or password");
            }
            send(0, w);
        }

        private void error(int type, ulong id, int code, string text)
        {
            var w = new V2Writer();
            w.AddUInt(id);
            w.AddUInt((ulong)code);
            w.AddString(text);
            send(type, w);
        }

        private void get(V2Reader r)
        {
            var id = r.GetUInt();
            var prl = r.GetString();
            var format = r.GetUInt();
            if (!m_loggedIn)
            {
                error(2, id, 3, "Not logged in");
                return;
            }

            if (prl.EndsWith("#fs"))
            {
                var t = m_server.Store.LoadTable(prl.Substring(0, prl.Length - 3));
                if (t == null)
                {
                    error(2, id, 2, "Unknown path: " + prl);
                    return;
                }
                var w = new V2Writer();
                w.AddUInt(id);
                w.AddUInt(0);
                w.AddByte(0);
                foreach (var f in t.Fields)
                {
                    w.AddString(f.Name);
                    w.AddByte((byte)((f.Hidden ? 0x80 : 0) | (f.Key ? 0x40 : 0) | f.Type));
                    w.AddUInt((ulong)f.Length);
                }
                send(2, w);
                return;
            }

            if (format == 1)
            {
                var t = m_server.Store.LoadTable(prl);
                if (t == null)
                {
                    error(2, id, 2, "Unknown path: " + prl);
                    return;
                }
                var w = new V2Writer();
                w.AddUInt(id);
                w.AddUInt(0);
                writeTable(w, t, new ServerSubscription());
                send(2, w);
            }
            else
            {
                var xml = m_server.Store.LoadNews(prl);
                if (xml == null)
                {
                    error(2, id, 2, "Unknown item: " + prl);
                    return;
                }
                var z = ZLib.Compress(Encoding.UTF8.GetBytes(xml));
                var w = new V2Writer();
                w.AddUInt(id);
                w.AddUInt(0);
                w.AddUInt((ulong)z.Length);
                w.AddBytes(z);
                send(2, w);
            }
        }

        private void subscribe(V2Reader r)
        {
            var id = r.GetUInt();
            var prl = r.GetString();
            var t = m_loggedIn ? m_server.Store.LoadTable(prl) : null;
            if (t == null)
            {
                error(3, id, 2, m_loggedIn ? "Unknown path: " + prl : "Not logged in");
                return;
            }
            var sub = AddSubscription((int)id, t);
            var w = new V2Writer();
            w.AddUInt(id);
            w.AddUInt(0);
            writeTable(w, t, sub);
            send(3, w);
            StartPlayer(sub, prl);
        }

        /// <summary>
        /// Table: header byte (0x40 when the rest is zlib-compressed, 0x80 with V2DiffTables),
        /// reference time, record count, then per record the id as delta to the previous one and
        /// its non-null fields.
        /// </summary>
        private void writeTable(V2Writer w, Table t, ServerSubscription sub)
        {
            var rest = new V2Writer();
            rest.AddInt(0);
            rest.AddUInt((ulong)t.Rows.Count);
            long last = 0;
            foreach (var row in t.Rows)
            {
                rest.AddInt(row.Key - last);
                last = row.Key;
                var n = 0;
                foreach (var v in row.Value)
                    if (v != null)
                        n++;
                rest.AddUInt((ulong)n);
                for (var i = 0; i < row.Value.Length; i++)
                {
                    if (row.Value[i] == null)
                        continue;
                    rest.AddUInt((ulong)i);
                    writeValue(rest, t.Fields[i], row.Value[i], sub);
                }
            }
            var diff = m_server.V2DiffTables ? 0x80 : 0;
            if (m_compressed)
            {
                w.AddByte((byte)(0x40 | diff));
                w.AddBytes(ZLib.Compress(rest.ToArray()));
            }
            else
            {
                w.AddByte((byte)diff);
                w.AddBytes(rest.ToArray());
            }
        }

        private void writeValue(V2Writer w, FieldDef f, object v, ServerSubscription sub)
        {
            switch (DataStore.TypeNames[f.Type])
            {
                case "Bool":
                    w.AddUInt((bool)v ? 1UL : 0UL);
                    break;
                case "UInt8":
                case "UInt16":
                case "UInt32":
                    w.AddUInt((ulong)(long)v);
                    break;
                case "Int16":
                case "Int32":
                    w.AddInt((long)v);
                    break;
                case "Decimal":
                {
                    var d = (decimal)v;
                    var scale = (decimal.GetBits(d)[3] >> 16) & 0xFF;
                    w.AddInt((long)(d * (decimal)Math.Pow(10, scale)));
                    w.AddInt(-scale);
                    break;
                }
                case "Timestamp":
                    w.AddInt((long)(((DateTime)v).ToUniversalTime() - EpochUtc).TotalMilliseconds);
                    break;
                case "Time":
                    w.AddInt((long)((DateTime)v).TimeOfDay.TotalMilliseconds);
                    break;
                case "Date":
                    w.AddInt((long)(((DateTime)v).Date - EpochLocal).TotalMilliseconds);
                    break;
                case "DictionaryString":
                    dictString(w, (string)v, sub);
                    break;
                case "Symbol":
                {
                    var symbols = (string[])v;
                    w.AddUInt((ulong)symbols.Length);
                    foreach (var s in symbols)
                        dictString(w, s, sub);
                    break;
                }
                default:
                    w.AddString((string)v);
                    break;
            }
        }

        /// <summary>
        /// A dictionary string is defined once per subscription (0, id, text) and then sent by id.
        /// </summary>
        private static void dictString(V2Writer w, string s, ServerSubscription sub)
        {
            ulong id;
            if (sub.Dictionary.TryGetValue(s, out id))
            {
                w.AddUInt(id);
                return;
            }
            id = (ulong)sub.Dictionary.Count + 1;
            sub.Dictionary[s] = id;
            w.AddUInt(0);
            w.AddUInt(id);
            w.AddString(s);
        }

        private void writeRecord(V2Writer w, ServerSubscription sub, int type, uint recId, int[] fields, object[] row)
        {
            w.AddUInt(recId);
            if (fields.Length > 31)
            {
                w.AddByte((byte)(0x80 | (type << 5) | (fields.Length >> 8)));
                w.AddByte((byte)fields.Length);
            }
            else
            {
                w.AddByte((byte)((type << 5) | fields.Length));
            }
            foreach (var i in fields)
            {
                w.AddUInt((ulong)i);
                writeValue(w, sub.Table.Fields[i], row[i], sub);
            }
        }

        protected override void SendUpdate(ServerSubscription sub, int type, uint recId, int[] fields, object[] row)
        {
            var w = new V2Writer();
            w.AddUInt((ulong)sub.Id);
            writeRecord(w, sub, type, recId, fields, row);
            send(7, w);
        }

        /// <summary>
        /// Clear, then the whole table again as initial records.
        /// </summary>
        protected override void SendReload(ServerSubscription sub)
        {
            var w = new V2Writer();
            w.AddUInt((ulong)sub.Id);
            send(8, w);
            w = new V2Writer();
            w.AddUInt((ulong)sub.Id);
            foreach (var row in sub.Table.Rows)
            {
                var fields = new List<int>();
                for (var i = 0; i < row.Value.Length; i++)
                    if (row.Value[i] != null)
                        fields.Add(i);
                writeRecord(w, sub, 3, row.Key, fields.ToArray(), row.Value);
            }
            send(7, w);
        }

        public override void SendShutdown()
        {
            var w = new V2Writer();
            w.AddString("Server shutting down");
            w.AddUInt(0);
            send(5, w);
        }

        private void ping(object state)
        {
            try
            {
                var w = new V2Writer();
                w.AddUInt((ulong)Interlocked.Increment(ref m_pingSeq));
                w.AddUInt((ulong)(DateTime.UtcNow - EpochUtc).TotalMilliseconds);
                w.AddUInt(0);
                send(9, w);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a message in frames of at most 4096 bytes.
        /// </summary>
        private void send(int type, V2Writer w)
        {
            var data = w.ToArray();
            var ms = new MemoryStream();
            lock (m_sendLock)
            {
                if (m_closed)
                    return;
                var single = data.Length <= 4096;
                var mid = single ? 0 : (m_mid++ & 0x7F);
                var pos = 0;
                do
                {
                    var n = Math.Min(4096, data.Length - pos);
                    var flags = single ? 0xC0 : (pos == 0 ? 0x80 : 0) | (pos + n == data.Length ? 0x40 : 0);
                    ms.WriteByte((byte)(flags | (n > 255 ? 0x20 : 0) | type));
                    ms.WriteByte((byte)n);
                    if (n > 255)
                        ms.WriteByte((byte)(n >> 8));
                    if (!single)
                        ms.WriteByte((byte)(0x80 | mid));
                    ms.Write(data, pos, n);
                    pos += n;
                } while (pos < data.Length);
                var bytes = ms.ToArray();
                m_stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Reads the V2 values the client sends.
    /// </summary>
    public class V2Reader
    {
        public readonly byte[] Data;
        private int m_pos;

        public V2Reader(byte[] data)
        {
            Data = data;
        }

        public ulong GetUInt()
        {
            var b = Data[m_pos];
            if (b == 0 || b == 5)
            {
                m_pos++;
                return 0;
            }
            int n;
            if ((b & 0x80) != 0) n = 1;
            else if ((b & 0x40) != 0) n = 2;
            else if ((b & 0x20) != 0) n = 3;
            else if ((b & 0x10) != 0) n = 4;
            else if ((b & 0x08) != 0) n = 5;
            else n = (b & 7) + 5;
            ulong v;
            int shift;
            if (n <= 5)
            {
                v = (ulong)(b & ((1 << (8 - n)) - 1));
                shift = 8 - n;
            }
            else
            {
                v = 0;
                shift = 0;
            }
            for (var i = 1; i < n; i++)
            {
                v |= (ulong)Data[m_pos + i] << shift;
                shift += 8;
            }
            m_pos += n;
            return v;
        }

        public string GetString()
        {
            var len = (int)GetUInt();
            var s = Encoding.UTF8.GetString(Data, m_pos, len);
            m_pos += len;
            return s;
        }
    }
}
