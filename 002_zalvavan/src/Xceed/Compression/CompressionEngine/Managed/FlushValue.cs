/*
 * Flush modes, numbered consecutively from zero (no flush) up to four (finish).
 */
namespace Xceed.Compression.CompressionEngine.Managed
{
    internal enum FlushValue
    {
        Z_NO_FLUSH = 0x00,

        Z_PARTIAL_FLUSH = 0x01,

        Z_SYNC_FLUSH = 0x02,

        Z_FULL_FLUSH = 0x03,

        Z_FINISH = 0x04
    }
}
