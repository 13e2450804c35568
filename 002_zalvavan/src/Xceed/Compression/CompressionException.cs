using System;
using System.IO;


namespace Xceed.Compression
{
    /// <summary>
    /// The exception that is throw by the compression engine
    /// </summary>
    internal class CompressionException : IOException
    {
        /// <summary>
        /// Because this derives from IOException, callers catching IOException see engine failures,
        /// and CompressedStream rethrows them unwrapped.
        /// </summary>
        public CompressionException(string message)
            : base(message)
        {
        }

        public CompressionException(string message, Exception inner)
            : base(message,inner)
        {
        }
    }


    /// <summary>
    /// Exception thrown when an unexpected failure occurs within a
    /// Compression object.
    /// </summary>
    internal class CompressionInternalException : CompressionException
    {
        /// <summary>
        /// This message is used by the constructors that take no message.
        /// </summary>
        private const string m_defaultMessage = "An unexpected internal failure " +
            "occurred in the compression engine.";

        public CompressionInternalException()
            : base(m_defaultMessage)
        {
        }

        public CompressionInternalException(Exception inner)
            : base(m_defaultMessage,inner)
        {
        }

        public CompressionInternalException(string message)
            : base(message)
        {
        }

        public CompressionInternalException(string message, Exception inner)
            : base(message,inner)
        {
        }
    }

}
