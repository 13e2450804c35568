namespace Xceed.Compression.CompressionEngine.Managed
{
    /// <summary>
    /// Input, output and totals of one inflate or deflate engine, in the shape of zlib's z_stream.
    /// </summary>
    internal class z_stream_s
    {
        public byte[] next_in;
        public uint next_in_index;
        public uint avail_in;
        public ulong total_in;

        public byte[] next_out;
        public uint next_out_index;
        public uint avail_out;
        public ulong total_out;

        /// <summary>
        /// The engine state XZLib keeps between calls.
        /// </summary>
        internal object state;
    }
}
