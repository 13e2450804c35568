namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Non-negative codes are normal outcomes and negative codes are errors, so callers can test
    /// with less than zero.
    /// </summary>
    internal enum ReturnCode
    {
        /// <summary>
        /// Everything went through.
        /// </summary>
        Z_OK = 0x00,

        /// <summary>
        /// End of stream (not an error).
        /// </summary>
        Z_STREAM_END = 0x01,

        /// <summary>
        /// Need preset dictionary to continue.
        /// </summary>
        Z_NEED_DICT = 0x02,

        /// <summary>
        /// IO Error.
        /// </summary>
        Z_ERRNO = -1,

        /// <summary>
        /// State was corrupted.
        /// </summary>
        Z_STREAM_ERROR = -2,

        /// <summary>
        /// Input corrupted.
        /// </summary>
        Z_DATA_ERROR = -3,

        /// <summary>
        /// Not enough memory.
        /// </summary>
        Z_MEM_ERROR = -4,

        /// <summary>
        /// Nothing done; may need more buffer space.
        /// </summary>
        Z_BUF_ERROR = -5,
        
        /// <summary>
        /// The zlib library version is incompatible.
        /// </summary>
        Z_VERSION_ERROR = -6,
        
        /// <summary>
        /// An internal error occurred.
        /// </summary>
        Z_INTERNAL_ERROR = -7
    }
}
