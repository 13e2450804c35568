namespace Xceed.Compression
{
    // Interface for compressing data. A class that implements this interface
    // can collect compressed data from another stream and compress it.
    internal abstract class Compressor
    {
        /// <summary>
        /// Returns how many bytes at the start of compressed are valid. A count of 0 without
        /// endOfData requests a flush.
        /// </summary>
        public abstract int Compress(byte[] buffer,int offset, int count, bool endOfData, out byte[] compressed);
    }
}
