using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using Xceed.Compression;
using ZLib = Xceed.Compression.Formats.ZLibCompressedStream;

namespace Tests.Renlefen
{
    public class ZLibTests
    {
        /// <summary>
        /// An engine whose data is the first given number of bytes, passed through as they are.
        /// </summary>
        private class FirstBytes : Decompressor
        {
            private int m_left;

            public FirstBytes(int length)
            {
                m_left = length;
            }

            public override int Decompress(byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining)
            {
                var n = Math.Min(count, m_left);
                m_left -= n;
                decompressed = new byte[n];
                Array.Copy(buffer, offset, decompressed, 0, n);
                remaining = count - n;
                endOfData |= m_left == 0;
                return n;
            }
        }

        /// <summary>
        /// The data ends in the first 1024-byte slice of a 5000-byte read; the rest is left for
        /// whatever follows it.
        /// </summary>
        [Fact]
        public void TransientStreamLeavesAllBytesAfterItsData()
        {
            var input = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
            var s = new CompressedStream(new MemoryStream(input), new FirstBytes(500)) { Transient = true };
            var data = new byte[600];
            Assert.Equal(500, s.Read(data, 0, data.Length));
            var rest = new MemoryStream();
            s.GetRemainingStream().CopyTo(rest);
            Assert.Equal(input.Skip(500), rest.ToArray());
        }

        [Fact]
        public void RoundTripIsZlib()
        {
            var data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251 ^ i / 1000)).ToArray();
            var packed = ZLib.Compress(data);
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, ZLib.Decompress(packed));

            // Header 0x78, deflate data any inflater reads, then the Adler-32 of the data.
            Assert.Equal(0, (packed[0] << 8 | packed[1]) % 31);
            var output = new MemoryStream();
            using (var d = new DeflateStream(new MemoryStream(packed, 2, packed.Length - 6), CompressionMode.Decompress))
                d.CopyTo(output);
            Assert.Equal(data, output.ToArray());
        }

        /// <summary>
        /// Huffman-coded messages, each sync-flushed by zlib, read one by one as they arrive.
        /// </summary>
        [Fact]
        public void ReadsZlibSyncFlushedMessages()
        {
            var received = new MemoryStream();
            var reader = new ZLib(received);
            var parts = new[] { "eNpKyywqLlHITS0uTkxPVUgb5UF5AAAAAP//", "Kk5Nzs9LgXF1FBIVkjJLFFIy09JSi1LzSkblCcgDAAAA//8=" };
            var texts = new[] { string.Concat(Enumerable.Repeat("first message ", 20)), string.Concat(Enumerable.Repeat("second message, a bit different ", 10)) };
            for (var i = 0; i < 2; i++)
            {
                var pos = received.Position;
                var part = System.Convert.FromBase64String(parts[i]);
                received.Write(part, 0, part.Length);
                received.Position = pos;
                var buf = new byte[texts[i].Length];
                var n = 0;
                while (n < buf.Length)
                    n += reader.Read(buf, n, buf.Length - n);
                Assert.Equal(texts[i], Encoding.ASCII.GetString(buf));
            }
        }
    }
}
