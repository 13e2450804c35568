using System.IO;
using System.IO.Compression;

namespace Six.Utils.IQ.Properties
{
	/// <summary>
	/// Resources embedded in the assembly (EmbeddedResource).
	/// </summary>
	internal static class Resources {
		/// <summary>
		/// The field descriptions (infotype.xml), gzipped as SIXIQ reads them.
		/// </summary>
		internal static byte[] infotypeGz {
			get {
				using (var s = typeof(Resources).Assembly.GetManifestResourceStream("Six.Utils.IQ.infotype.xml"))
				using (var ms = new MemoryStream()) {
					using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
						s.CopyTo(gz);
					return ms.ToArray();
				}
			}
		}
	}
}
