using System;
using System.IO;
using System.Reflection;
using Xceed.Compression.Utils.Exceptions;
using Xceed.Compression.Utils.Streams;


namespace Xceed.Compression
{
    // This class is a stream meant to compress or decompress a Stream object.
    // It is, in reality, a wrapper around any of the compression objects of
    // this product. This allows users to compress a Stream using an object
    // implementing the ICompressor interface and decompress another Stream
    // using an object implementing the IDecompressor interface. This class
    // handles all the logic needed to determine when more data is needed
    // and how much. This class also alleviates the requirement that the
    // user write all the usual boilerplate code for using streams.
    internal class CompressedStream : Stream
    {
        // the control structure for the managed deflate calls
        // for compressing and decompressing

        private Stream     m_stream;
        private Compressor m_compressor;
        private Decompressor m_decompressor;
        private bool m_delayedInitialization;
        private CompressionMethod m_compressionMethod;
        private CompressionLevel m_compressionLevel;
        private byte[] m_decompressed;
        private int m_decompressedCount;
        private int m_decompressedOffset;
        private int m_compressedCount;
        private int m_compressedOffset;
        private bool m_endOfData;

        private const int m_readSize = 32768;

        // something else we need to track is the transient state.
        // A transient stream is a stream that can be read
        // concatted to the end of another stream and will
        // use the same Compressor/Decompressor.
        private bool m_transient;

        // track downlevel compression so that we can have a compressed stream
        // that doesn't actually compress.

        private bool m_noCompression;

        private bool m_disposed;

        // don't write anything if we haven't actually written any data.
        private bool m_dataWritten;

        private bool m_useZlibHeaders;

        public CompressedStream(Stream inner)
            : this(inner, CompressionMethod.Deflated, CompressionLevel.Highest)
        {
        }

        public CompressedStream(Stream inner, CompressionMethod method, CompressionLevel level)
            : this(inner, (Compressor) null, (Decompressor) null)
        {

            // The high bit (0x80) of the method asks for zlib headers; for example, 0x80 + m means
            // method m with headers. The flag is stripped before the value is checked or stored.
            if((int) method > 0x7f)
            {
                m_useZlibHeaders = true;
                method = (CompressionMethod) ((int) method - 0x80);
            }

            // The level can carry the same flag. Here it only stops pass-through mode below; it
            // does not turn on m_useZlibHeaders.
            bool level_has_zlib_headers = m_useZlibHeaders;

            if ((int) level > 0x7f)
            {
                level_has_zlib_headers = true;
                level = (CompressionLevel)((int)level - 0x80);
            }

            // This is checked after stripping the flag, so a flagged value is validated as its
            // plain member.
            if (!Enum.IsDefined(typeof(CompressionMethod), method))
            {
                ThrowException.ThrowArgumentOutOfRangeException("method",method,"The compression method is not a valid CompressionMethod member.");
            }

            m_compressionMethod = method;
            m_compressionLevel = level;

            // The compressor or decompressor is built on the first Read or Write. This lets one
            // instance report both CanRead and CanWrite until then.
            m_delayedInitialization = true;

            // Stored or Store becomes a plain pass-through only when no headers were asked for.
            // With headers, data still goes through the engine.
            if (!level_has_zlib_headers)
            {
                if (m_compressionMethod == CompressionMethod.Stored || level == CompressionLevel.Store)
                {
                    m_noCompression = true;
                }
            }
        }

        public CompressedStream(Stream inner, Compressor compressor)
            : this(inner, compressor, (Decompressor) null)
        {
        }

        public CompressedStream(Stream inner, Decompressor decompressor)
            : this(inner, (Compressor) null, decompressor)
        {
        }

        private byte[] m_compressed = new byte[m_readSize];
        private byte[] m_remainingBytes = new byte[0];

        /// <summary>
        /// This constructor never sets m_delayedInitialization, so CanRead and CanWrite depend only
        /// on which engine object was supplied.
        /// </summary>
        public CompressedStream(Stream inner, Compressor compressor, Decompressor decompressor)
        {
            if(inner == null)
            {
                throw new ArgumentNullException("inner","The inner stream parameter cannot be null.");
            }

            try
            {
                m_stream = inner;

                m_compressor      = compressor;
                m_decompressor    = decompressor;
            }
            catch(Exception e)
            {
                if(ExceptionFilter.IsPublicException(e))
                {
                    throw;
                }

                throw new CompressionInternalException("An unexpected internal failure prevented the CompressedStream object from being initialized properly.",e);
            }
        }

        /// <summary>
        /// In pass-through mode this mirrors the inner stream. Otherwise it needs a readable inner
        /// stream and either lazy setup or a supplied decompressor.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                CheckIfDisposed();

                // if stream doesn't support operation don't pretend it does
                if (m_noCompression)
                {
                    return m_stream.CanRead;
                }

                if (! m_stream.CanRead)
                {
                    // can't support operation silently
                    return false;
                }

                if (m_delayedInitialization)
                {
                    // we'll initialize lazily, in read
                    return true;
                }
                else
                {
                    return m_decompressor != null;
                }
            }
        }

        public override bool CanSeek
        {
            get
            {
                CheckIfDisposed();

                return false;
            }
        }

        /// <summary>
        /// Same rules as CanRead, but with the compressor and writability of the inner stream.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                CheckIfDisposed();

                // if stream doesn't support operation don't pretend it does
                if (m_noCompression)
                {
                    return m_stream.CanWrite;
                }

                if (! m_stream.CanWrite)
                {
                    // can't support operation silently
                    return false;
                }
                if (m_delayedInitialization)
                {
                    // we'll initialize lazily, in write
                    return true;
                }
                else
                {
                    return m_compressor != null;
                }
            }
        }

        public Stream InnerStream
        {
            get
            {
                return m_stream;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException("A CompressedStream object is not seekable.");
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("A CompressedStream object is not seekable.");
            }
            set
            {
                throw new NotSupportedException("A CompressedStream object is not seekable.");
            }
        }

        // This property controls whether or not this stream acts as a
        // transient stream. By default it is not transient. This means that
        // CompressedStream will, by default, close the underlying Stream
        // when this stream is closed. If you wish to read more information
        // from the underlying stream past the end of the data owned by your
        // CompressedStream object then you should set this property to true.
        // At the end of your compressed data there will be an one use only
        // Stream remain that CompressedStream will allow you to access via
        // the GetRemainingStream method.
        public bool Transient
        {
            get
            {
                CheckIfDisposed();

                // checking disposed state
                return m_transient;
            }

            set
            {
                CheckIfDisposed();

                // checking disposed state
                this.m_transient = value;
            }
        }

        /// <summary>
        /// A zero-length Write asks the compressor for a sync flush. After Dispose sets
        /// m_endOfData, it finishes the stream instead. Nothing is emitted if no data was ever
        /// written.
        /// </summary>
        public override void Flush()
        {
                CheckIfDisposed();

                // checking disposed state

            // if we haven't written anything we don't need to flush.
            if (! m_noCompression && m_dataWritten && CanWrite)
            {
                    Write(new byte[0],0,0);
            }
                m_stream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
                throw new NotSupportedException("A CompressedStream object is not seekable.");
        }

        public override void SetLength(long value)
        {
                throw new NotSupportedException("A CompressedStream object is not seekable.");
        }

        // THIS IS THE IMPORTANT FUNCTION.
        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckIfDisposed();

            // Check to see if the stream is compressed, if not
            // we can pass this call through to the underlying stream.

            if (m_noCompression)
            {
                return m_stream.Read(buffer,offset,count);
            }

            if (! CanRead)
            {
                throw new NotSupportedException("This CompressedStream object does not support reading or decompressing.");
            }

            if(buffer == null)
            {
                throw new ArgumentNullException("buffer","The buffer parameter cannot be null.");
            }

            if(offset < 0)
            {
                ThrowException.ThrowArgumentOutOfRangeException("offset", offset,"The offset parameter cannot be less than zero.");
            }

            if(count < 0)
            {
                ThrowException.ThrowArgumentOutOfRangeException("count", count,"The count parameter cannot be less than zero.");
            }

            if(count > (buffer.Length - offset))
            {
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
            }

            try
            {
                    // The decompressor is created on the first Read from the method and header
                    // flag given to the constructor.
                    if (m_decompressor == null)
                    {
                        switch (m_compressionMethod)
                        {
                            case CompressionMethod.BZip2:
                            case CompressionMethod.BWT:
                            case CompressionMethod.PPMd:
                                break;
                            case CompressionMethod.Deflated:
                                m_decompressor = new ManagedDeflateDecompressor(m_useZlibHeaders);
                                break;
                            case CompressionMethod.Deflated64:
                                m_decompressor = new ManagedDeflate64Decompressor(m_useZlibHeaders);
                                break;
                            default:
                                throw new CompressionInternalException("Unknown CompressionMethod value");
                        }
                    }

                    int bytesread = 0; // number of bytes read from our source

                    // Keep reading until we've filled the caller's buffer to the
                    // required length or we've hit the end of the stream.

                    while(true)
                    {
                        // Output left over from the previous Decompress call is served first.
                        // Decompress is only called again once m_decompressedCount reaches 0,
                        // because the decompressor reuses its output buffer.
                        if (m_decompressedCount > 0)
                        {
                            int n = (count > m_decompressedCount)? m_decompressedCount : count;
                            if (n > 0)
                            {
                                Buffer.BlockCopy(this.m_decompressed, m_decompressedOffset, buffer, offset, n);
                                m_decompressedOffset += n;
                                m_decompressedCount  -= n;
                                offset += n;
                                count  -= n;
                                bytesread += n;
                                if (m_decompressedCount == 0)
                                {
                                    m_decompressed = null;
                                    m_decompressedOffset = 0;
                                }
                            }
                        }
                        else if (m_decompressedCount == 0)
                        {
                                m_decompressed = null;
                        }

                        // The loop stops when the caller's request is met or the source is done.
                        // Any undelivered output stays buffered for the next Read.
                        if (count == 0 || m_endOfData)
                        {
                            break;
                        }

                        // The compressed buffer is refilled only when fully consumed. A zero-byte
                        // read from the inner stream marks end of data, and Decompress then runs
                        // with count 0 to finish.
                        if (m_compressedCount == 0)
                        {
                            m_compressedOffset = 0;
                            m_compressedCount  = m_stream.Read(m_compressed, 0, m_compressed.Length);
                            m_endOfData = (m_compressedCount == 0);
                        }

                        // At most 1024 input bytes go to each call; for example, a full 32768-byte
                        // buffer takes 32 calls.
                        int toDecompress = (m_compressedCount > 1024)? 1024 : m_compressedCount;
                        int remaining    = 0;

                        // Decompress may set m_endOfData through the ref argument when it reaches
                        // the end of the compressed stream.
                        m_decompressedCount = m_decompressor.Decompress(
                            m_compressed,
                            m_compressedOffset,
                            toDecompress,
                            ref m_endOfData,
                            out m_decompressed,
                            out remaining);
                        // remaining counts the bytes of this slice that lie past the compressed
                        // data. They are kept for GetRemainingStream, with the buffered bytes
                        // behind the slice, also when the data ends just at the slice's end. For
                        // example, offset 2048, slice 1024, remaining 100 and 4096 bytes buffered
                        // copies 100 + 1024 bytes from index 2972.
                        if (remaining > 0 || m_endOfData)
                        {
                            this.m_remainingBytes = new byte[remaining + m_compressedCount - toDecompress];
                            Buffer.BlockCopy(this.m_compressed,
                                             (this.m_compressedOffset) +
                                             (toDecompress - remaining),
                                             this.m_remainingBytes, 0,
                                             this.m_remainingBytes.Length);
                        }

                        // The whole slice counts as consumed, including any remaining bytes.
                        m_compressedOffset += toDecompress;
                        m_compressedCount  -= toDecompress;
                    }

                    // This can be less than count. It is 0 only when count was 0 or the end was
                    // reached with nothing buffered.
                    return bytesread;
            }
            catch(IOException)
            {
                throw;
            }
            // For anything else, we don't know what happened.
            catch(Exception e)
            {
                if(ExceptionFilter.IsPublicException(e))
                {
                    throw;
                }

                throw new CompressionInternalException(e);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckIfDisposed();

            // In pass-through mode the call goes straight to the inner stream, with its own
            // argument checking.
            if (m_noCompression)
            {
                m_stream.Write(buffer,offset,count);
                return;
            }

            if (! CanWrite)
            {
                throw new NotSupportedException("This CompressedStream object does not support writing or compressing.");
            }

            if(buffer == null)
            {
                throw new ArgumentNullException("buffer","The buffer parameter cannot be null.");
            }

            if(offset < 0)
            {
                ThrowException.ThrowArgumentOutOfRangeException("offset", offset,"The offset parameter cannot be less than zero.");
            }

            if(count < 0)
            {
                ThrowException.ThrowArgumentOutOfRangeException("count", count,"The count parameter cannot be less than zero.");
            }

            if(count > (buffer.Length - offset))
            {
                ThrowException.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
            }

            try
            {
                // mark if we've written anything
                if (! m_dataWritten)
                {
                    m_dataWritten = count > 0;
                }
                if (m_dataWritten)
                {
                    if (m_compressor == null)
                    {
                        switch (m_compressionMethod)
                        {
                            case CompressionMethod.BZip2:
                            case CompressionMethod.BWT:
                            case CompressionMethod.PPMd:
                                break;
                            case CompressionMethod.Deflated:
                                // The level is passed as the engine's numeric compression level.
                                m_compressor = new ManagedDeflateCompressor((int) m_compressionLevel, m_useZlibHeaders);
                                break;
                            case CompressionMethod.Deflated64:
                                m_compressor = new ManagedDeflate64Compressor((int) m_compressionLevel, m_useZlibHeaders);
                                break;
                            default:
                                throw new CompressionInternalException("Unknown CompressionMethod value");
                        }
                    }

                    byte[] data = null;
                    // Dispose sets m_endOfData before its final Flush, so that zero-length write
                    // makes the compressor finish the deflate stream.
                    int compressedCount = m_compressor.Compress(buffer,offset,count,m_endOfData,out data);
                    // data is the compressor's reused buffer; only its first compressedCount bytes
                    // are valid.
                    if (compressedCount > 0)
                    {
                        m_stream.Write(data,0,compressedCount);
                    }
                }
            }
            catch(IOException)
            {
                throw;
            }
            catch(NotSupportedException nse)
            {
                throw new NotSupportedException("This CompressedStream object does not support writing or compressing.",nse);
            }
            catch(Exception e)
            {
                if(ExceptionFilter.IsPublicException(e))
                {
                    throw;
                }

                throw new CompressionInternalException(e);
            }
        }

        // This function returns the next stream, read,
        // from the underlying stream. This function can
        // only be called once, as per the contract of
        // a transient CompressedStream object.
        public Stream GetRemainingStream()
        {
            CheckIfDisposed();

            if (this.Transient == false)
            {
                throw new InvalidOperationException("An attempt was made to access the remaining data while the CompressedStream is not transient.");
            }

            if (this.m_endOfData == false)
            {
                throw new InvalidOperationException("An attempt was made to access the remaining stream before the end of the CompressedStream was reached.");
            }

            if (this.m_remainingBytes == null)
            {
                throw new NotSupportedException("GetRemainingStream can only be called once.");
            }

            CombinedStream rs = new CombinedStream(this.m_remainingBytes, this.InnerStream);
            // Clearing the field marks the leftovers as handed over, so a second call throws.
            this.m_remainingBytes = null;

            return rs;
        }

        private CompressedStream()
        {
        }
        /// <summary>
        /// Finalization still tries to finish the compressed output, but it never closes the inner
        /// stream and swallows errors.
        /// </summary>
        ~CompressedStream()
        {
            Dispose(false);
        }

        /// <summary>
        /// The final data is written first, while the inner stream is still open. Then the inner
        /// stream is closed, unless transient, and the engines are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                try
                {
                    // don't do anything unless we've written something.
                    if (m_dataWritten)
                    {
                        // With end of data set, Flush's zero-length write calls Compress with
                        // endOfData true, which writes the final block.
                        this.m_endOfData = true;
                        this.Flush();
                    }
                }
                catch(NotSupportedException)
                {
                }
                catch(Exception exc)
                {
                    // On the finalizer path other exceptions are swallowed as well.
                    if (disposing)
                    {
                        if(ExceptionFilter.IsPublicException(exc))
                        {
                            throw;
                        }
                        throw new CompressionInternalException(exc);
                    }
                }

                if (disposing)
                {
                    // We only close the underlying stream if it is not transient.

                    if (m_transient == false)
                    {
                        m_stream.Close();
                    }
                    IDisposable disposable_object = m_compressor as IDisposable;
                    if (disposable_object != null)
                    {
                        disposable_object.Dispose();
                    }
                    disposable_object = m_decompressor as IDisposable;
                    if (disposable_object != null)
                    {
                        disposable_object.Dispose();
                    }

                    m_compressor = null;
                    m_decompressor = null;
                }

                // Every later member then throws ObjectDisposedException through CheckIfDisposed.
                m_stream = null;
                m_disposed = true;
            }
        }

        private void CheckIfDisposed()
        {
            if(m_disposed)
            {
                throw new ObjectDisposedException("CompressedStream","Cannot access a stream once it has been closed.");
            }
        }


        /// <summary>
        /// The first loaded assembly whose simple name contains the text wins. Two load attempts
        /// follow, and null is returned instead of throwing when all fail.
        /// </summary>
        Assembly LoadAssemblyByDisplayName(string assemblyDisplayName)
        {
            Assembly loadedAssembly = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if(asm.GetName().Name.Contains(assemblyDisplayName))
                {
                    loadedAssembly = asm;
                    break;
                }
            }

            if (loadedAssembly == null)
            {
                try
                {
                    loadedAssembly = AppDomain.CurrentDomain.Load(assemblyDisplayName);
                }
                catch (Exception){}
            }

            if (loadedAssembly == null)
            {
                try
                {
                    loadedAssembly = Assembly.Load(assemblyDisplayName);
                }
                catch (Exception){}
            }

            return loadedAssembly;
        }
    }

}
