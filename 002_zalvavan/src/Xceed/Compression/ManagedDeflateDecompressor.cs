/*
 * Inflates compressed slices for CompressedStream.Read with the managed zlib-style engine. One
 * engine state set up in the constructor carries over every call, so slices must arrive in stream
 * order. Each call inflates into a buffer the object keeps and grows, and returns the number of
 * new bytes; endOfData reports that the compressed stream ended, and remaining reports how many
 * input bytes were not consumed. A call flagged endOfData must finish the stream or it throws.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Compression.Utils.Exceptions;

namespace Xceed.Compression
{
	/// <summary>
	/// Summary description for ManagedDeflateDecompressor.
	/// </summary>
	internal class ManagedDeflateDecompressor : Decompressor
	{
        /// <summary>
        /// Shared by all calls; total_out keeps counting, so each call's output is a difference.
        /// </summary>
        private z_stream_s m_zstream;
        /// <summary>
        /// Returned to the caller and reused, so its bytes must be used before the next call.
        /// </summary>
        private byte[] m_decompressionBuffer;

        public ManagedDeflateDecompressor()
            : this(false)
        {
        }

        public ManagedDeflateDecompressor(bool useZlibHeaders)
        {
            try
            {
                this.m_zstream = new z_stream_s();
                // As in zlib, positive window bits expect zlib headers and negative ones raw
                // deflate data; the virtual Method and MaxWindowBits let Deflate64 overrides apply
                // during construction.
                int windowBits = (useZlibHeaders) ? this.MaxWindowBits : -this.MaxWindowBits;

                if (XZLib.InflateInit2(ref m_zstream,this.Method, windowBits ) != ReturnCode.Z_OK)
                {
                    throw new CompressionException("Unable to initialize the managed deflate decompression engine.");
                }
            }
            catch (CompressionException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (ExceptionFilter.IsPublicException(e))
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

		public override int Decompress(byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining)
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

            // No input consumed so far and none given means an empty compressed stream: it is
            // reported as ended with no output and no remaining bytes.
            if (count == 0 && m_zstream.total_in == 0)
            {
                endOfData = true;
                decompressed = new byte[0];
                remaining = 0;
                return 0;
            }

            try
            {
                // Starting size is twice the input, e.g. 2048 bytes for a 1024-byte slice, or 64
                // KiB for a zero-byte call; a bigger buffer from an earlier call is used at its
                // full length.
                int outputLength = count * 2;
                this.m_zstream.next_in = buffer;
                this.m_zstream.next_in_index = (uint) offset;
                this.m_zstream.avail_in = (uint) count;

                if (count == 0)
                {
                   outputLength = 65536;
                }

                if(m_decompressionBuffer == null || m_decompressionBuffer.Length < outputLength)
                {
                    this.m_decompressionBuffer = new byte[outputLength];
                }
                else
                {
                    outputLength = this.m_decompressionBuffer.Length;
                }

                this.m_zstream.next_out = m_decompressionBuffer;
                this.m_zstream.next_out_index = 0;
                this.m_zstream.avail_out = (uint) outputLength;
                ulong old_total_out = this.m_zstream.total_out;

                if (endOfData)
                {
                    // Append an extra byte, in case we're getting the end of the stream
                    byte [] buf = new byte[count + 1];
                    if (count > 0)
                    {
                        Array.Copy(buffer,offset,buf,0,count);
                    }

                    m_zstream.next_in = buf;
                    m_zstream.next_in_index = 0;
                    m_zstream.avail_in = (uint) (count + 1);

                    // Z_OK or Z_BUF_ERROR are treated as the engine needing more output space
                    // before it can reach the stream end.
                    ReturnCode retVal = XZLib.Inflate(ref m_zstream, FlushValue.Z_FINISH);

                    while (retVal == ReturnCode.Z_OK || retVal == ReturnCode.Z_BUF_ERROR)
                    {
                        // Doubles the size below 0x10000000 bytes and adds 128 MiB per step from
                        // there on, e.g. 2048 becomes 4096, then 8192; output so far is copied and
                        // writing resumes after it.
                        outputLength += (outputLength < 0x10000000) ? outputLength : (128 * 1024 * 1024);
                        byte[] newBuf = new byte[outputLength];
                        Array.Copy(this.m_decompressionBuffer, 0, newBuf, 0, (int) (m_zstream.total_out - old_total_out));
                        this.m_decompressionBuffer = newBuf;

                        this.m_zstream.next_out = m_decompressionBuffer;
                        this.m_zstream.next_out_index = (uint) (m_zstream.total_out - old_total_out);
                        this.m_zstream.avail_out = (uint) outputLength - (uint) (m_zstream.total_out - old_total_out);
                        ulong old_old_total_out = m_zstream.total_out;
                        retVal = XZLib.Inflate(ref m_zstream, FlushValue.Z_FINISH);
                        // A round with no new output would repeat forever, so it becomes
                        // Z_DATA_ERROR, which leaves the loop and throws below.
                        if (old_old_total_out == m_zstream.total_out)
                        {
                            retVal = ReturnCode.Z_DATA_ERROR;
                        }
                    }

                    // Removes the appended byte from the unconsumed count so remaining refers to
                    // the caller's bytes only.
                    m_zstream.avail_in--;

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
                    if(count == 0)
                    {
                        // A zero-byte non-final call uses Z_SYNC_FLUSH to get out all output the
                        // input so far allows.
                        flushType = FlushValue.Z_SYNC_FLUSH;
                    }

                    ReturnCode retVal = XZLib.Inflate(ref m_zstream, flushType);

                    // Grow while the output is full and input is still left, by the same rule as
                    // the finish loop.
                    while ((m_zstream.avail_out == 0) && (m_zstream.avail_in != 0))
                    {
                        outputLength += (outputLength < 0x10000000) ? outputLength : (128 * 1024 * 1024);
                        byte[] newBuf = new byte[outputLength];
                        Array.Copy(this.m_decompressionBuffer, 0, newBuf, 0, (int) (m_zstream.total_out - old_total_out));
                        this.m_decompressionBuffer = newBuf;

                        this.m_zstream.next_out = m_decompressionBuffer;
                        this.m_zstream.next_out_index = (uint) (m_zstream.total_out - old_total_out);
                        this.m_zstream.avail_out = (uint) outputLength - (uint) (m_zstream.total_out - old_total_out);

                        retVal = XZLib.Inflate(ref m_zstream, flushType);
                    }

                    if (retVal == ReturnCode.Z_OK)
                    {
                        outputLength = (int) (m_zstream.total_out - old_total_out);
                    }
                    else if (retVal == ReturnCode.Z_STREAM_END)
                    {
                        outputLength = (int) (m_zstream.total_out - old_total_out);
                        // The stream ended inside this slice; the flag returns to the caller, and
                        // bytes past the end show up in remaining.
                        endOfData = true;
                    }
                    else
                    {
                        throw new CompressionException("Expected end of stream not found");
                    }
                }

                decompressed = this.m_decompressionBuffer;
                // Bytes of this slice the engine did not consume; past the stream end
                // CompressedStream keeps them for GetRemainingStream.
                remaining = (int) m_zstream.avail_in;
                return outputLength;
            }
            catch(CompressionException)
            {
                throw;
            }
            catch(Exception e)
            {
                // Public exceptions per ExceptionFilter pass through; others are wrapped in
                // CompressionInternalException.
                if(ExceptionFilter.IsPublicException(e))
                {
                    throw;
                }

                throw new CompressionInternalException(e);
            }
        }
    }
}
