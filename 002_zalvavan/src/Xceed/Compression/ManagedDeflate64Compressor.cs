/*
 * Reuses the deflate compressor unchanged except for two overrides, method 9 and 16 window bits,
 * which the base constructor reads through virtual calls when it initializes the engine.
 */
using Xceed.Compression.Utils.Exceptions;

namespace Xceed.Compression
{
	/// <summary>
	/// Summary description for ManagedDeflate64Compressor.
	/// </summary>
	internal class ManagedDeflate64Compressor : ManagedDeflateCompressor
	{
		public ManagedDeflate64Compressor(int compressionLevel) : base (compressionLevel)
		{
		}

		public ManagedDeflate64Compressor(int compressionLevel,bool useZlibHeaders) : base(compressionLevel,useZlibHeaders)
		{
		}

		public override int Method
		{
			get
			{
				return 9;
			}
		}

		public override int MaxWindowBits
		{
			get
			{
				return 16;
			}
		}

	}
}
