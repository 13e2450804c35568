using System;
using System.IO;

namespace Xceed.Compression.Utils.Exceptions
{
    /// <summary>
    /// Tells which exceptions may reach the caller as they are; any other is wrapped as an
    /// internal compression failure.
    /// </summary>
    internal static class ExceptionFilter
    {
        public static bool IsPublicException(Exception e)
        {
            return e is ArgumentException
                || e is InvalidOperationException
                || e is NotSupportedException
                || e is IOException
                || e is OutOfMemoryException
                || e is System.Threading.ThreadAbortException;
        }
    }
}
