// Stand-in for the market-data server: the encodings it writes (V2 numbers and strings, zlib).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RenlefenServer
{
    /// <summary>
    /// Writes V2 values: variable-length numbers whose first byte tells the length, strings as
    /// length and UTF-8 bytes, null as a zero byte.
    /// </summary>
    public class V2Writer
    {
        public readonly MemoryStream Data = new MemoryStream();

        private static readonly int[] Bits = { 0, 7, 14, 21, 28, 35, 40, 48, 56, 64 };

        public void AddByte(byte b)
        {
            Data.WriteByte(b);
        }

        public void AddUInt(ulong v)
        {
            var n = 1;
            while (n < 9 && v >= (1UL << Bits[n]))
                n++;
            write(v, n);
        }

        public void AddInt(long v)
        {
            var n = 1;
            while (n < 9 && (v < -(1L << (Bits[n] - 1)) || v >= (1L << (Bits[n] - 1))))
                n++;
            var tmp = n == 9 ? (ulong)v : (ulong)v & ((1UL << Bits[n]) - 1);
            write(tmp, n);
        }

        private void write(ulong v, int n)
        {
            if (n <= 5)
            {
                var low = 8 - n;
                Data.WriteByte((byte)((0x80 >> (n - 1)) | (int)(v & ((1UL << low) - 1))));
                v >>= low;
            }
            else
            {
                Data.WriteByte((byte)(n - 5));
            }
            for (var i = 1; i < n; i++)
            {
                Data.WriteByte((byte)v);
                v >>= 8;
            }
        }

        public void AddString(string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            AddUInt((ulong)b.Length);
            Data.Write(b, 0, b.Length);
        }

        public void AddBytes(byte[] b)
        {
            Data.Write(b, 0, b.Length);
        }

        public byte[] ToArray()
        {
            return Data.ToArray();
        }
    }

    public static class ZLib
    {
        /// <summary>
        /// A complete zlib stream: header, deflate data, Adler-32 of the input.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                ds.Write(data, 0, data.Length);
            var a = Adler32(1, data, 0, data.Length);
            ms.WriteByte((byte)(a >> 24));
            ms.WriteByte((byte)(a >> 16));
            ms.WriteByte((byte)(a >> 8));
            ms.WriteByte((byte)a);
            return ms.ToArray();
        }

        public static uint Adler32(uint adler, byte[] buf, int offset, int count)
        {
            uint a = adler & 0xFFFF, b = adler >> 16;
            for (var i = 0; i < count; i++)
            {
                a = (a + buf[offset + i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }

    /// <summary>
    /// One zlib stream over a connection, sync-flushed after each message: the data goes out in
    /// stored blocks, each flush ends with the empty stored block.
    /// </summary>
    public class ZLibSyncWriter
    {
        private readonly Stream m_out;
        private bool m_header;

        public ZLibSyncWriter(Stream output)
        {
            m_out = output;
        }

        /// <summary>
        /// Unlike zlib's own deflate with a sync flush, which compresses the data, this writer
        /// never compresses: each message goes out as stored blocks of at most 65535 bytes, since a
        /// stored block's length field has 16 bits. Each flush ends with an empty stored block, as
        /// in zlib, and the stream never gets a final block or an Adler-32 trailer.
        /// </summary>
        public void WriteFlushed(byte[] data)
        {
            var ms = new MemoryStream();
            if (!m_header)
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x01);
                m_header = true;
            }
            var pos = 0;
            while (pos < data.Length)
            {
                var n = Math.Min(65535, data.Length - pos);
                storedHeader(ms, n);
                ms.Write(data, pos, n);
                pos += n;
            }
            storedHeader(ms, 0);
            var bytes = ms.ToArray();
            m_out.Write(bytes, 0, bytes.Length);
        }

        private static void storedHeader(Stream s, int n)
        {
            s.WriteByte(0);
            s.WriteByte((byte)n);
            s.WriteByte((byte)(n >> 8));
            s.WriteByte((byte)~n);
            s.WriteByte((byte)(~n >> 8));
        }
    }
}
