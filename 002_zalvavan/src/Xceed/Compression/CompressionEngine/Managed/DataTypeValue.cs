namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Values follow the zlib data_type constants.
    /// </summary>
    internal enum DataTypeValue
    {
        /// <summary>
        /// File contents is considered to be a binary file.
        /// </summary>
        Z_BINARY = 0x00,

        /// <summary>
        /// File contents is considered to be an ascii file.
        /// </summary>
        Z_ASCII = 0x01,

        /// <summary>
        /// Two means the content type has not been decided.
        /// </summary>
        Z_UNKNOWN = 0x02
    }
}
