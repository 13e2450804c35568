namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Same name as Xceed.Compression.CompressionLevel in another namespace; the two are
    /// converted by value, and -1 here has no counterpart there.
    /// </summary>
    internal enum CompressionLevel
    {
        Z_NO_COMPRESSION = 0x0,

        Z_BEST_SPEED = 0x01,

        Z_BEST_COMPRESSION = 9,

        Z_DEFAULT_COMPRESSION = -1
    }
}
