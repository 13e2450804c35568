/*
 * Holds one process-wide key string that starts empty and can be replaced by any non-null value.
 */
using System;

namespace Xceed.Compression
{
	internal static class Licenser
	{
		public static string LicenseKey
		{
			get
			{
				return _licenseKey;
			}
			set
			{
				if( value == null )
				{
                    throw new ArgumentNullException( "LicenseKey" );
                }

				_licenseKey = value;
			}
		}

        private static string _licenseKey = string.Empty;
	}
}
