namespace Xceed.Compression
{
    /// <summary>
    /// Represents the compression method required in an operation.
    /// This class cannot be inherited.
    /// </summary>
    internal enum CompressionMethod
    {
        /// <summary>
        /// Stored (no compression).
        /// </summary>
        Stored = 0,
        
        /// <summary>
        /// Deflated (recommended).
        /// </summary>
        Deflated = 8,
        
        /// <summary>
        /// Deflated (enhanced).
        /// </summary>
        Deflated64 = 9,

        /// <summary>
        /// BZip2.
        /// </summary>
        BZip2 = 12,

        /// <summary>
        /// BWT.
        /// </summary>
        BWT = 18,

        /// <summary>
        /// PPMd.
        /// </summary>
        PPMd = 98,
    }
}
