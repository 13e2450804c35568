using System;

namespace Xceed.Compression.Utils.Exceptions
{
    /// <summary>
    /// Throws the argument exceptions of the compression classes.
    /// </summary>
    internal static class ThrowException
    {
        public static void ThrowArgumentOutOfRangeException(string paramName, object actualValue, string message)
        {
            throw new ArgumentOutOfRangeException(paramName, actualValue, message);
        }
    }
}
