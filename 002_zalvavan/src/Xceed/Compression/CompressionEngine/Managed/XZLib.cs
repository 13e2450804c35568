/*
 * Mimics the zlib z_stream calls on top of DeflateStream, keeping each engine's state in
 * strm.state between calls. The init calls check method and window, and the sign of windowBits
 * picks zlib-wrapped (positive) or raw deflate (negative). Inflate pushes all input through
 * FeedStream into a DeflateStream and queues what comes out in outq. Deflate holds input in
 * pending until a flush turns it into blocks. Both hand out queued output through drain, limited
 * by avail_out, so callers loop while output remains; without the matching init call they return
 * Z_STREAM_ERROR.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// zlib's inflate and deflate calls over System.IO.Compression.DeflateStream, which does the
    /// (de)compressing; this class adds the zlib header and trailer and the sync flush.
    /// Only method 8 (deflate) with a 15-bit window is served.
    /// </summary>
    internal static class XZLib
    {
        /// <summary>
        /// Per-stream inflate state, stored in z_stream_s.state by InflateInit2 and cast back on
        /// every Inflate call.
        /// </summary>
        private class InflateState
        {
            public bool zlib;
            /// <summary>
            /// Zlib header bytes still to check: 2 at the start for zlib, 0 for raw. It counts down
            /// per byte, so the header may be split across calls.
            /// </summary>
            public int headerNeeded;
            public FeedStream feed = new FeedStream();
            public DeflateStream inflater;
            public MemoryStream outq = new MemoryStream();
            public int outqPos;
            /// <summary>
            /// Set when the last call reported one byte it had already fed as unconsumed; the next
            /// call drops that byte instead of feeding it twice.
            /// </summary>
            public bool skipOne;
            /// <summary>
            /// Set once Z_FINISH is seen; later calls take no input and only drain outq.
            /// </summary>
            public bool finishing;
        }

        private class DeflateState
        {
            public bool zlib;
            public bool headerWritten;
            public CompressionLevel level;
            public System.IO.Compression.CompressionLevel sysLevel;
            public MemoryStream pending = new MemoryStream();
            public MemoryStream outq = new MemoryStream();
            public int outqPos;
            /// <summary>
            /// Running Adler-32 of all uncompressed input, starting at 1; it is written big-endian
            /// as the zlib trailer.
            /// </summary>
            public uint adler = 1;
            /// <summary>
            /// Set after Z_FINISH has built the final blocks and trailer; later calls only drain or
            /// report the end.
            /// </summary>
            public bool finished;
        }

        /// <summary>
        /// Hands the bytes queued by Inflate to the DeflateStream; reports 0 when it has none, which
        /// DeflateStream takes as "no more for now".
        /// </summary>
        private class FeedStream : Stream
        {
            private readonly MemoryStream m_data = new MemoryStream();
            private int m_pos;

            /// <summary>
            /// Appends after the unread bytes. When everything has been read, the stream is emptied
            /// first, so it does not grow with the whole input.
            /// </summary>
            public void Add(byte[] buffer, int offset, int count)
            {
                if (m_pos == m_data.Length)
                {
                    m_data.SetLength(0);
                    m_pos = 0;
                }
                m_data.Seek(0, SeekOrigin.End);
                m_data.Write(buffer, offset, count);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Returns 0 once the queue is empty, which ends Inflate's read loop until more
                // input is added.
                int n = (int)Math.Min(count, m_data.Length - m_pos);
                if (n <= 0)
                    return 0;
                Array.Copy(m_data.GetBuffer(), m_pos, buffer, offset, n);
                m_pos += n;
                return n;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        public static ReturnCode InflateInit2(ref z_stream_s strm, int method, int windowBits)
        {
            // Only method 8 with windowBits +15 (zlib) or -15 (raw) is accepted.
            if (method != 8 || Math.Abs(windowBits) != 15)
                return ReturnCode.Z_STREAM_ERROR;
            var st = new InflateState { zlib = windowBits > 0 };
            st.headerNeeded = st.zlib ? 2 : 0;
            // leaveOpen is true; the DeflateStream reads from the state's own FeedStream, which
            // Inflate keeps refilling.
            st.inflater = new DeflateStream(st.feed, CompressionMode.Decompress, true);
            strm.state = st;
            return ReturnCode.Z_OK;
        }

        /// <summary>
        /// Takes all input and hands out what it inflates. When the output is full and more is
        /// waiting, one input byte is reported unconsumed so the caller grows the output and calls
        /// again. With Z_FINISH the last input byte is the caller's padding and is not inflated;
        /// the stream counts as ended once all output is handed out.
        /// </summary>
        public static ReturnCode Inflate(ref z_stream_s strm, FlushValue flush)
        {
            var st = strm.state as InflateState;
            if (st == null)
                return ReturnCode.Z_STREAM_ERROR;

            if (!st.finishing)
            {
                int start = (int)strm.next_in_index;
                int count = (int)strm.avail_in;
                // Drops the byte handed back last time, because the decompressor already has it.
                if (st.skipOne && count > 0)
                {
                    start++;
                    count--;
                }
                st.skipOne = false;
                if (flush == FlushValue.Z_FINISH)
                {
                    st.finishing = true;
                    if (count > 0)
                        count--;
                }

                // For zlib, the low nibble of the first byte must be 8 (0x78 & 0x0F = 8). Bit 0x20
                // of the second byte asks for a preset dictionary, which is refused with
                // Z_NEED_DICT.
                while (count > 0 && st.headerNeeded > 0)
                {
                    byte b = strm.next_in[start];
                    if (st.headerNeeded == 2 && (b & 0x0F) != 8)
                        return ReturnCode.Z_DATA_ERROR;
                    if (st.headerNeeded == 1 && (b & 0x20) != 0)
                        return ReturnCode.Z_NEED_DICT;
                    st.headerNeeded--;
                    start++;
                    count--;
                    strm.total_in++;
                }

                if (count > 0)
                {
                    st.feed.Add(strm.next_in, start, count);
                    strm.total_in += (ulong)count;
                }

                var buf = new byte[16384];
                int n;
                try
                {
                    // Reading until DeflateStream returns 0 moves all output this input allows
                    // into outq. Corrupt data shows up as InvalidDataException and becomes
                    // Z_DATA_ERROR.
                    while ((n = st.inflater.Read(buf, 0, buf.Length)) > 0)
                        st.outq.Write(buf, 0, n);
                }
                catch (InvalidDataException)
                {
                    return ReturnCode.Z_DATA_ERROR;
                }
                // All input is marked consumed here, including a skipped or padding byte; the code
                // below may hand one byte back.
                strm.next_in_index = (uint)(strm.next_in_index + strm.avail_in);
                strm.avail_in = 0;
            }

            drain(strm, st.outq, ref st.outqPos);

            if (st.outqPos < st.outq.Length)
            {
                // Output full with more waiting: one byte stays "unconsumed" so the caller calls
                // again with more room, and is skipped then.
                strm.next_in_index--;
                strm.avail_in = 1;
                st.skipOne = !st.finishing;
                return ReturnCode.Z_OK;
            }

            if (st.finishing)
            {
                // Once all output is out under Z_FINISH, avail_in is set back to 1 so the caller
                // sees its padding byte as left over; next_in_index is not moved back.
                if (flush == FlushValue.Z_FINISH && strm.avail_in == 0 && strm.next_in != null)
                    strm.avail_in = 1;
                return ReturnCode.Z_STREAM_END;
            }
            return ReturnCode.Z_OK;
        }

        public static ReturnCode DeflateInit2(z_stream_s strm, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy)
        {
            if (method != 8 || Math.Abs(windowBits) != 15)
                return ReturnCode.Z_STREAM_ERROR;
            var st = new DeflateState { zlib = windowBits > 0, level = (CompressionLevel)level };
            // Level 0 maps to NoCompression and 1 to 5 to Fastest. Anything else, such as 6 to 9
            // or a negative value, maps to Optimal.
            if (level == 0)
                st.sysLevel = System.IO.Compression.CompressionLevel.NoCompression;
            else if (level >= 1 && level <= 5)
                st.sysLevel = System.IO.Compression.CompressionLevel.Fastest;
            else
                st.sysLevel = System.IO.Compression.CompressionLevel.Optimal;
            strm.state = st;
            return ReturnCode.Z_OK;
        }

        /// <summary>
        /// Z_NO_FLUSH keeps the input; Z_SYNC_FLUSH writes it as stored blocks and ends with the
        /// empty stored block, so everything so far can be inflated; Z_FINISH compresses the rest
        /// with DeflateStream as the final blocks and adds the trailer. Output that does not fit
        /// is handed out first on the next call.
        /// </summary>
        public static ReturnCode Deflate(z_stream_s strm, FlushValue flush)
        {
            var st = strm.state as DeflateState;
            // After the stream has finished and all its output is out, only Z_FINISH gets an
            // answer (Z_STREAM_END); any other flush is an error.
            if (st == null || st.finished && st.outqPos == st.outq.Length && flush != FlushValue.Z_FINISH)
                return ReturnCode.Z_STREAM_ERROR;

            // Output left from an earlier call goes first. While it does not all fit, no new input
            // is taken, and Z_OK asks the caller to call again.
            drain(strm, st.outq, ref st.outqPos);
            if (st.outqPos < st.outq.Length)
                return ReturnCode.Z_OK;
            st.outq.SetLength(0);
            st.outqPos = 0;

            if (st.finished)
                return ReturnCode.Z_STREAM_END;

            if (strm.avail_in > 0)
            {
                st.pending.Write(strm.next_in, (int)strm.next_in_index, (int)strm.avail_in);
                st.adler = adler32(st.adler, strm.next_in, (int)strm.next_in_index, (int)strm.avail_in);
                strm.total_in += strm.avail_in;
                strm.next_in_index += strm.avail_in;
                strm.avail_in = 0;
            }

            // Z_NO_FLUSH emits nothing, so total_out stays unchanged until a flush or finish.
            if (flush == FlushValue.Z_NO_FLUSH)
                return ReturnCode.Z_OK;

            // 0x78 means deflate with a 32 KB window. The second byte depends on level and makes
            // the 16-bit pair a multiple of 31, e.g. 0x789C = 30876 = 31 × 996.
            if (st.zlib && !st.headerWritten)
            {
                st.outq.WriteByte(0x78);
                st.outq.WriteByte((byte)(st.level == CompressionLevel.Z_NO_COMPRESSION || st.level == CompressionLevel.Z_BEST_SPEED ? 0x01 : st.level == CompressionLevel.Z_BEST_COMPRESSION ? 0xDA : 0x9C));
            }
            // Set for raw streams too, so a later flush never writes a header.
            st.headerWritten = true;

            var data = st.pending.GetBuffer();
            int len = (int)st.pending.Length;
            if (flush == FlushValue.Z_FINISH)
            {
                if (len == 0)
                {
                    // An empty final block with fixed codes.
                    st.outq.WriteByte(0x03);
                    st.outq.WriteByte(0x00);
                }
                else
                {
                    // leaveOpen keeps outq usable, and disposing the DeflateStream writes its
                    // final blocks into outq.
                    using (var ds = new DeflateStream(st.outq, st.sysLevel, true))
                    {
                        ds.Write(data, 0, len);
                    }
                }
                if (st.zlib)
                {
                    st.outq.WriteByte((byte)(st.adler >> 24));
                    st.outq.WriteByte((byte)(st.adler >> 16));
                    st.outq.WriteByte((byte)(st.adler >> 8));
                    st.outq.WriteByte((byte)st.adler);
                }
                st.finished = true;
            }
            else
            {
                int pos = 0;
                while (pos < len)
                {
                    // A stored block holds at most 65535 bytes, so 70000 pending bytes become
                    // blocks of 65535 and 4465.
                    int n = Math.Min(65535, len - pos);
                    writeStoredHeader(st.outq, n);
                    st.outq.Write(data, pos, n);
                    pos += n;
                }
                // The empty stored block that ends a sync flush.
                writeStoredHeader(st.outq, 0);
            }
            // Cleared so flushed input is never emitted twice.
            st.pending.SetLength(0);

            drain(strm, st.outq, ref st.outqPos);
            // Z_STREAM_END comes only once the final output is all handed out. Otherwise the
            // return is Z_OK, and the next call drains the rest first.
            if (st.finished && st.outqPos == st.outq.Length)
                return ReturnCode.Z_STREAM_END;
            return ReturnCode.Z_OK;
        }

        /// <summary>
        /// A non-final stored block header is a zero byte (BFINAL 0, type 00, padded to the byte),
        /// then LEN and its one's complement NLEN, both little-endian. For example, n = 5 gives 00
        /// 05 00 FA FF.
        /// </summary>
        private static void writeStoredHeader(MemoryStream outq, int n)
        {
            outq.WriteByte(0x00);
            outq.WriteByte((byte)n);
            outq.WriteByte((byte)(n >> 8));
            outq.WriteByte((byte)~n);
            outq.WriteByte((byte)(~n >> 8));
        }

        private static void drain(z_stream_s strm, MemoryStream outq, ref int outqPos)
        {
            int n = (int)Math.Min(strm.avail_out, outq.Length - outqPos);
            if (n <= 0)
                return;
            Array.Copy(outq.GetBuffer(), outqPos, strm.next_out, strm.next_out_index, n);
            outqPos += n;
            strm.next_out_index += (uint)n;
            strm.avail_out -= (uint)n;
            strm.total_out += (ulong)n;
            // An emptied queue is reset so its memory is reused and positions start again from 0.
            if (outqPos == outq.Length)
            {
                outq.SetLength(0);
                outqPos = 0;
            }
        }

        /// <summary>
        /// Adler-32 modulo 65521: a adds up the bytes onto its start value, and b adds up the
        /// successive a values. For the single byte 97 starting from 1, a = 98 and b = 98, giving
        /// 0x00620062.
        /// </summary>
        private static uint adler32(uint adler, byte[] buf, int offset, int count)
        {
            uint a = adler & 0xFFFF, b = adler >> 16;
            for (int i = 0; i < count; i++)
            {
                a = (a + buf[offset + i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
