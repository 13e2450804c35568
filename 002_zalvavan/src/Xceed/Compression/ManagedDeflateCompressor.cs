/*
 * Compresses each buffer written to CompressedStream with the managed zlib-style deflate engine.
 * The constructor sets up one engine state that every Compress call continues, so calls must come
 * in stream order and end with a call flagged endOfData, which writes the end of the stream. Each
 * call deflates into a buffer the object keeps and grows, and returns how many of its bytes are
 * new. A zero-byte call without endOfData is a sync flush.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Compression.Utils.Exceptions;


namespace Xceed.Compression
{
	/// <summary>
	/// Summary description for ManagedDeflateCompressor.
	/// </summary>
	internal class ManagedDeflateCompressor : Compressor
	{
        /// <summary>
        /// Shared by all calls; total_out keeps counting, so each call's output is measured as a
        /// difference.
        /// </summary>
        private z_stream_s m_zstream;
        /// <summary>
        /// Returned to the caller and reused, so its bytes are only valid until the next call.
        /// </summary>
        private byte[] m_compressionBuffer;
        /// <summary>
        /// Set by a sync flush and cleared by the next non-final call with data, so back-to-back
        /// flushes emit nothing.
        /// </summary>
        private bool m_flushCalled;

		public ManagedDeflateCompressor(int compressionLevel) : this( compressionLevel,false)
        {
        }

        public ManagedDeflateCompressor(int compressionLevel, bool useZlibHeaders)
        {
            try
            {
                this.m_zstream = new z_stream_s();
                // As in zlib, positive window bits ask for zlib headers and negative ones for raw
                // deflate data.
                int windowBits = (useZlibHeaders) ? this.MaxWindowBits : -this.MaxWindowBits;

                // Method and MaxWindowBits are virtual and read here, during construction, so
                // subclass overrides already apply before any subclass constructor body runs.
                if (XZLib.DeflateInit2(m_zstream,
                    compressionLevel,
                    this.Method,
                    windowBits,
                    8,
                    CompressionStrategy.Z_DEFAULT_STRATEGY) != ReturnCode.Z_OK)
                {
                    throw new CompressionException("Unable to initialize the managed deflate compression engine.");
                }

            }
            catch (CompressionException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Exceptions that ExceptionFilter.IsPublicException accepts pass through; other
                // unexpected ones are wrapped as internal failures.
                if(ExceptionFilter.IsPublicException(e))
                {
                    throw;
                }
                throw new CompressionInternalException(e);
            }
        }

		public virtual int Method
		{
			get { return 8; }
		}

		public virtual int MaxWindowBits
		{
			get { return 15; }
		}

        public override int Compress(byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed)
        {
            if(buffer == null)
            {
                throw new ArgumentNullException("buffer","The buffer parameter cannot be null.");
            }

            if(offset < 0)
            {
                ThrowException.ThrowArgumentOutOfRangeException("offset", offset,"The offset parameter must be zero.");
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
                int outputLength;

                // A zero-byte, non-final call right after a flush has nothing new, so the engine
                // is not called.
                if(count == 0 && this.m_flushCalled && !endOfData)
                {
                    compressed = new byte[0];
                    return 0;
                }

                // Zlib recommends output buffer size to be slightly larger than the input
                // buffer.
                if (count > 0)
                {
                    // Starting size a little above the input, e.g. 900 bytes give 900 + 100 + 12 =
                    // 1012; the loops below grow it when needed.
                    outputLength = count + (count/9) + 12;

                    m_zstream.next_in = buffer;
                    m_zstream.next_in_index = (uint) offset;
                    m_zstream.avail_in = (uint) count;
                }
                else
                {
                    // A flush or finish without input has no size to go by, so 64 KiB is the
                    // start.
                    outputLength = 65536;

                    m_zstream.next_in = null;
                    m_zstream.next_in_index = 0;
                    m_zstream.avail_in = 0;
                }

                if(m_compressionBuffer == null || m_compressionBuffer.Length < outputLength)
                {
                    m_compressionBuffer = new byte[outputLength];
                }
                else
                {
                    // A bigger buffer from an earlier call is reused at its full length.
                    outputLength = m_compressionBuffer.Length;
                }

                m_zstream.next_out = m_compressionBuffer;
                m_zstream.next_out_index = 0;
                m_zstream.avail_out = (uint) outputLength;
                ulong old_total_out = m_zstream.total_out;

                if (endOfData)
                {
                    // Z_OK here means Z_FINISH ran out of output space before writing the stream's
                    // end.
                    ReturnCode retVal = XZLib.Deflate(m_zstream, FlushValue.Z_FINISH);

                    while (retVal == ReturnCode.Z_OK)
                    {
                        // Grow by 64 KiB, keep the bytes already produced and resume right after
                        // them.
                        outputLength += 65536;
                        byte[] newBuf = new byte[outputLength];
                        m_compressionBuffer.CopyTo(newBuf,0);
                        m_compressionBuffer = newBuf;

                        m_zstream.next_out = m_compressionBuffer;
                        m_zstream.next_out_index = (uint) (m_zstream.total_out - old_total_out);
                        m_zstream.avail_out = (uint) outputLength - (uint) (m_zstream.total_out - old_total_out);
                        retVal = XZLib.Deflate(m_zstream, FlushValue.Z_FINISH);
                    }
                    if (retVal == ReturnCode.Z_STREAM_END)
                    {
                        outputLength = (int) (m_zstream.total_out - old_total_out);
                    }
                    else
                    {
                        throw new CompressionException("Expected end of stream not found");
                    }
                }
                else
                {
                    FlushValue flushType = FlushValue.Z_NO_FLUSH;
                    // A call with data clears the flush mark; a zero-byte call sets it and uses
                    // Z_SYNC_FLUSH so all data given so far is emitted.
                    this.m_flushCalled = false;
                    if(count == 0)
                    {
                        m_flushCalled = true;
                        flushType = FlushValue.Z_SYNC_FLUSH;
                    }

                    ReturnCode retVal = XZLib.Deflate(m_zstream, flushType);

                    // Grow while the output is full and input is still unconsumed.
                    while ((m_zstream.avail_out == 0) && m_zstream.avail_in != 0)
                    {
                        outputLength += 65536;
                        byte[] newBuf = new byte[outputLength];
                        m_compressionBuffer.CopyTo(newBuf,0);
                        m_compressionBuffer = newBuf;

                        m_zstream.next_out = m_compressionBuffer;
                        m_zstream.next_out_index = (uint) (m_zstream.total_out - old_total_out);
                        m_zstream.avail_out = (uint) outputLength - (uint) (m_zstream.total_out - old_total_out);

                        retVal = XZLib.Deflate(m_zstream, flushType);
                    }

                    if (retVal == ReturnCode.Z_OK)
                    {
                        outputLength = (int) (m_zstream.total_out - old_total_out);
                    }
                    else
                    {
                        throw new CompressionException("Expected end of stream not found");
                    }
                }

                // Only the first outputLength bytes of the shared buffer belong to this call;
                // CompressedStream writes them out at once.
                compressed = m_compressionBuffer;
                return outputLength;
            }
            catch(CompressionException)
            {
                throw;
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
	}
}
