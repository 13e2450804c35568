using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using ZLib = zalvavan.Compression.Formats.ZLibCompressedStream;

namespace Tests.Renlefen
{
    public class ZLibTests
    {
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
