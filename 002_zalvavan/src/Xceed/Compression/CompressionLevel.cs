namespace Xceed.Compression
{
    /// <summary>
    /// Represents the compression level required in an operation.
    /// This class cannot be inherited.
    /// </summary>
    internal enum CompressionLevel
    {
        /// <summary>
        /// No Compression.
        /// </summary>
        None = 0x0,

        /// <summary>
        /// Stored without compression, the same as None.
        /// </summary>
        Store = None,

        /// <summary>
        /// Lowest compression level, highest speed.
        /// </summary>
        Lowest = 0x01,

        /// <summary>
        /// Normal balance between compression and speed, based on common Archiver algorithms.
        /// </summary>
        Normal = 6,
        
        /// <summary>
        /// Optimal compression, lower speed.
        /// </summary>
        Highest = 9
    }
}
