/*
 * Contract CompressedStream.Read calls to turn compressed slices into output.
 */
namespace Xceed.Compression
{
    internal abstract class Decompressor
    {
        public abstract int Decompress(byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining);
    }
}
