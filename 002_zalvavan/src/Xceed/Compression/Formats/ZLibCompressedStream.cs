namespace Xceed.Compression.Formats
{
    using Xceed.Compression;
    using Xceed.Compression.Utils.Exceptions;
    using System;
    using System.IO;

    /// <summary>
    /// Represents a stream to a ZLIB compressed archive.
    /// Suitable for standalone use or embedding in other formats.
    /// </summary>
    internal class ZLibCompressedStream : FormattedCompressedStream
    {
        /// <summary>
        /// The <see cref="CompressionMethod"/> to be used for compression, if any.
        /// This defaults to <see cref="CompressionMethod.Deflated"/>.
        /// </summary>
        private CompressionMethod m_method = CompressionMethod.Deflated;

        /// <summary>
        /// The <see cref="CompressionLevel"/> to be used for compression, if any.
        /// This defaults to <see cref="CompressionLevel.Highest"/>.
        /// </summary>
        private CompressionLevel m_level = CompressionLevel.Highest;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ZLibCompressedStream"/> class.
        /// All compressed stream instances wrap an underlying base stream.
        /// </summary>
        /// <param name="inner">The underlying base stream that will store the compressed archive.</param>
        /// <param name="method">The <see cref="CompressionMethod"/> to be used when compressing data.</param>
        /// <param name="level">The <see cref="CompressionLevel"/> to be used when compressing data.</param>
        public ZLibCompressedStream(Stream inner, CompressionMethod method, CompressionLevel level)
            : base(inner)
        {
            // The base constructor has already run with inner by the time this check executes, so
            // the base class sees a null inner before this throws.
            if (inner == null)
                throw new ArgumentNullException("inner");
            
            // Enum.IsDefined rejects casts of undefined integers, so only the named methods pass;
            // flag combinations are not named and fail too.
            if (!Enum.IsDefined(typeof(CompressionMethod), method))
                throw new ArgumentException("An attempt was made to use an unknown compression method.", "method");

            if (!Enum.IsDefined(typeof(CompressionLevel), level))
                throw new ArgumentException("An attempt was made to use an unknown compression level.", "level");

            // Stored only after validation, so a thrown constructor never leaves a half-configured
            // method or level.
            this.m_method = method;
            this.m_level  = level;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ZLibCompressedStream"/> class using the Deflate format.
        /// All compressed stream instances wrap an underlying base stream.
        /// </summary>
        /// <param name="inner">The underlying base stream that will store the compressed archive.</param>
        public ZLibCompressedStream(Stream inner)
            : this(inner, CompressionMethod.Deflated, CompressionLevel.Highest)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ZLibCompressedStream"/> class.
        /// All compressed stream instances wrap an underlying base stream.
        /// Initializing can be delayed until the first read or write operation is performed.
        /// </summary>
        /// <param name="inner">The underlying base stream that will store the compressed archive.</param>
        /// <param name="method">The <see cref="CompressionMethod"/> to be used when compressing data.</param>
        /// <param name="level">The <see cref="CompressionLevel"/> to be used when compressing data.</param>
        /// <param name="readHeader">A boolean indicating whether the stream header should be read immediately.</param>
        public ZLibCompressedStream(Stream inner, CompressionMethod method, CompressionLevel level, bool readHeader)
            : base(inner)
        {
            if (inner == null)
                throw new ArgumentNullException("inner");

            if (!Enum.IsDefined(typeof(CompressionMethod), method))
                throw new ArgumentException("An attempt was made to use an unknown compression method.", "method");

            if (!Enum.IsDefined(typeof(CompressionLevel), level))
                throw new ArgumentException("An attempt was made to use an unknown compression level.", "level");

            // Checked before any field is assigned, so a request to read the header from a
            // write-only stream fails up front rather than inside CheckReadHeader.
            if (readHeader && !inner.CanRead)
                throw new ArgumentException("An attempt was made to read the header while the inner stream was not readable.", "inner");

            this.m_method = method;
            this.m_level  = level;

            // When readHeader is false the header is not touched here and is left for the base
            // class to handle later.
            if (readHeader)
                CheckReadHeader();
        }

        /// <summary>
        /// Compresses the specified block of data.
        /// This method returns a new <code>byte[]</code> array, which will wholly consist of the compressed result.
        /// </summary>
        /// <param name="buffer">The data to be compressed.</param>
        /// <returns>An <code>byte[]</code> array containing the compressed buffer.</returns>
        /// <remarks>
        /// The compression will be performed using <see cref="CompressionMethod.Deflated"/>
        /// with <see cref="CompressionLevel.Highest"/>.
        /// </remarks>
        public static byte[] Compress(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            return Compress(buffer, 0, buffer.Length, CompressionMethod.Deflated, CompressionLevel.Highest);
        }
        /// <summary>
        /// Compresses the specified block of data.
        /// This method returns a new <code>byte[]</code> array, which will wholly consist of the compressed result.
        /// </summary>
        /// <param name="buffer">The data to be compressed.</param>
        /// <param name="method">The <see cref="CompressionMethod"/> to be used when compressing data.</param>
        /// <param name="level">The <see cref="CompressionLevel"/> to be used when compressing data.</param>
        /// <returns>An <code>byte[]</code> array containing the compressed buffer.</returns>
        public static byte[] Compress(byte[] buffer, CompressionMethod method, CompressionLevel level)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            return Compress(buffer, 0, buffer.Length, method, level);
        }
        /// <summary>
        /// Compresses the specified block of data contained within the specified buffer, starting at the give offset and up to a number of bytes.
        /// This method returns a new <code>byte[]</code> array, which will wholly consist of the compressed result.
        /// </summary>
        /// <param name="buffer">The data to be compressed.</param>
        /// <param name="offset">A 32-bit signed integer that represents the zero-based index in <code>buffer</code> at which to begin reading bytes to be written to the current stream.</param>
        /// <param name="count">A 32-bit signed integer that represents the number of bytes to read from <code>buffer</code>.</param>
        /// <param name="method">The <see cref="CompressionMethod"/> to be used when compressing data.</param>
        /// <param name="level">The <see cref="CompressionLevel"/> to be used when compressing data.</param>
        /// <returns>An <code>byte[]</code> array containing the compressed buffer.</returns>
        public static byte[] Compress(byte[] buffer, int offset, int count, CompressionMethod method, CompressionLevel level)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            
            if (offset < 0)
                ThrowException.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");

            if (count < 0)
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");

            // Written as a subtraction so offset plus count cannot overflow; for example, a buffer
            // of length 10 with offset 4 allows count up to 6.
            if (count > buffer.Length - offset)
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");

            // The level is not checked here; an undefined level is rejected by the constructor
            // below instead.
            if (!Enum.IsDefined(typeof(CompressionMethod), method))
                throw new ArgumentException("An attempt was made to use an unknown compression method.", "method");

            // Not disposed by a using block because ToArray is called after the compressing stream
            // is disposed, and ToArray still works on a closed MemoryStream.
            MemoryStream compressedStream = new MemoryStream();

            // Compress source into target
            using (ZLibCompressedStream gzipStream = new ZLibCompressedStream(compressedStream, method, level))
            {
                // The compressed output is complete only after the using block disposes the
                // stream, so the array must be taken after that point.
                gzipStream.Write(buffer, offset, count);
            }

            // An empty input still yields whatever header and trailer bytes the stream writes on
            // disposal, not an empty array.
            return compressedStream.ToArray();
        }

        /// <summary>
        /// Decompresses the specified block of data.
        /// This method returns a new <code>byte[]</code> array, which will wholly consist of the decompressed result.
        /// </summary>
        /// <param name="buffer">The data to be decompressed.</param>
        /// <returns>An <code>byte[]</code> array containing the decompressed buffer.</returns>
        public static byte[] Decompress(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            return Decompress(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Decompresses the specified block of data contained within the specified buffer, starting at the give offset and up to a number of bytes.
        /// This method returns a new <code>byte[]</code> array, which will wholly consist of the decompressed result.
        /// </summary>
        /// <param name="buffer">The data to be decompressed.</param>
        /// <param name="offset">A 32-bit signed integer that represents the zero-based index in <code>buffer</code> at which to begin reading bytes.</param>
        /// <param name="count">A 32-bit signed integer that represents the number of bytes to read from <code>buffer</code>.</param>
        /// <returns>An <code>byte[]</code> array containing the decompressed buffer.</returns>
        public static byte[] Decompress(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                ThrowException.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");

            if (count < 0)
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");

            if (count > buffer.Length - offset)
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");

            // Returned only if no assignment follows, which cannot happen without an exception, so
            // it acts as a placeholder.
            byte[] decompressedBuffer = new byte[] {};

            // Wraps the caller's array without copying, reading only the count bytes that start at
            // offset.
            using (MemoryStream compressedStream = new MemoryStream(buffer, offset, count))
            using (MemoryStream decompressedStream = new MemoryStream())
            {
                // Always uses the Deflated, Highest defaults; the method actually read from the
                // data comes from ReadHeader, not from these arguments.
                using (ZLibCompressedStream gzipStream = new ZLibCompressedStream(compressedStream))
                {
                    // A 32768-byte chunk; Read returning 0 marks the end of the decompressed data.
                    byte[] bytes = new byte[32768];
                    int count2 = 0;
                    while ((count2 = gzipStream.Read(bytes, 0, bytes.Length)) > 0)
                        decompressedStream.Write(bytes, 0, count2);
                }

                // Taken after the decompressing stream is disposed so everything it produced has
                // been written.
                decompressedBuffer = decompressedStream.ToArray();
            }

            return decompressedBuffer;
        }

        /// <summary>
        /// Reads the compression header from the specified stream.
        /// The ZLIB header is:
        /// 
        /// Byte Structure:
        /// 
        /// +---+---+
        /// |CMF|FLG|
        /// +---+---+
        /// 
        /// CMF (Compression Method and flags):
        /// 
        /// This byte is divided into a 4-bit compression method and a 4-
        /// bit information field depending on the compression method.
        /// 
        /// bits 0 to 3 CM     Compression method
        /// bits 4 to 7 CINFO  Compression info
        /// 
        /// FLG (FLaGs):
        /// 
        /// This flag byte is divided as follows:
        /// 
        /// bits 0 to 4  FCHECK  (check bits for CMF and FLG)
        /// bit  5       FDICT   (preset dictionary)
        /// bits 6 to 7  FLEVEL  (compression level)
        ///
        /// With the least significant bit on the right. bit 0 for each section is the least significant bit.
        /// </summary>
        /// <param name="stream">The stream from which the header should be read.</param>
        protected override Stream ReadHeader(Stream stream)
        {
            // Reading always assumes Deflated whatever m_method holds; adding 128 to the method
            // value sets a bit outside the named methods, which CompressedStream must read as a
            // marker.
            return new CompressedStream(stream, (CompressionMethod)((int)CompressionMethod.Deflated + 128), m_level)
            {
                Transient = true
            };
        }
        /// <summary>
        /// Writes the compression header into the specified stream.
        /// </summary>
        /// <param name="stream">The stream to which the header should be written.</param>
        protected override Stream WriteHeader(Stream stream)
        {
            // Writing uses the configured method, offset by 128 in the same way as ReadHeader, so
            // both directions pass the same encoded value for Deflated.
            return new CompressedStream(stream, (CompressionMethod)((int)m_method+ 128), m_level)
            {
                Transient = true
            };
        }

        /// <summary>
        /// Reads the compression footer from the specified stream.
        /// </summary>
        /// <param name="stream">The stream from which the footer should be read.</param>
        protected override void ReadFooter(Stream stream)
        {
        }
        /// <summary>
        /// Writes the compression footer into the specified stream.
        /// </summary>
        /// <param name="stream">The stream to which the footer should be written.</param>
        protected override void WriteFooter(Stream stream)
        {
        }
    }
}
