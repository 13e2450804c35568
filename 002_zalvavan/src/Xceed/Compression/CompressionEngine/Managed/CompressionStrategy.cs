/*
 * Compression strategy codes; zero is the default, and the nonzero values select the alternatives.
 */
namespace Xceed.Compression.CompressionEngine.Managed
{
    internal enum CompressionStrategy
    {
        Z_FILTERED = 0x01,

        Z_HUFFMAN_ONLY = 0x02,

        Z_DEFAULT_STRATEGY = 0x00
    }
}
