/*
 * Wraps an inner stream in a container format; a subclass supplies the header, the footer and the
 * stream that carries the data between them. The header is handled lazily: the first Read calls
 * ReadHeader and the first Write calls WriteHeader, and each returns the data stream used
 * afterwards. The footer is read when the data stream first reports its end. It is written on
 * Dispose, after the data stream is closed.
 */
namespace Xceed.Compression.Formats
{
    using System;
    using System.IO;

    /// <summary>
    /// A compressed stream in a container format: the format supplies the stream that reads or
    /// writes past its header, and reads or writes its footer at the end.
    /// </summary>
    internal abstract class FormattedCompressedStream : Stream
    {
        private Stream m_inner;
        private Stream m_reader;
        private Stream m_writer;
        /// <summary>
        /// Keeps ReadFooter to a single call even if Read keeps returning 0.
        /// </summary>
        private bool m_footerRead;

        protected FormattedCompressedStream(Stream inner)
        {
            m_inner = inner;
        }

        protected abstract Stream ReadHeader(Stream stream);
        protected abstract Stream WriteHeader(Stream stream);
        protected abstract void ReadFooter(Stream stream);
        protected abstract void WriteFooter(Stream stream);

        /// <summary>
        /// Reads the header now unless it was read already.
        /// </summary>
        protected void CheckReadHeader()
        {
            if (m_reader == null)
                m_reader = ReadHeader(m_inner);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckReadHeader();
            int n = m_reader.Read(buffer, offset, count);
            // The count check matters because a zero-length Read also returns 0 without the data
            // having ended.
            if (n == 0 && count > 0 && !m_footerRead)
            {
                m_footerRead = true;
                ReadFooter(m_inner);
            }
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_writer == null)
                m_writer = WriteHeader(m_inner);
            m_writer.Write(buffer, offset, count);
        }

        /// <summary>
        /// Sync-flushes what was written, so the reader can decode it all.
        /// </summary>
        public override void Flush()
        {
            // Before any Write there is no data stream yet, so only the inner stream is flushed
            // and no header is written.
            if (m_writer != null)
                m_writer.Flush();
            else if (m_inner != null)
                m_inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_inner != null)
            {
                // The data stream is closed first so its last bytes reach the inner stream before
                // the footer. If Write was never called, neither header nor footer is written.
                if (m_writer != null)
                {
                    m_writer.Dispose();
                    WriteFooter(m_inner);
                }
                if (m_reader != null)
                    m_reader.Dispose();
                m_inner.Dispose();
                // Cleared so a second Dispose does nothing and CanRead and CanWrite report false.
                m_inner = null;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return m_inner != null && m_inner.CanRead; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return m_inner != null && m_inner.CanWrite; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
