/*
 * Same inflate decompressor as its base, but its overrides make the base constructor initialize
 * the engine with method 9 and 16 window bits instead of 8 and 15.
 */
using Xceed.Compression.Utils.Exceptions;


namespace Xceed.Compression
{
	/// <summary>
	/// Summary description for ManagedDeflate64Decompressor.
	/// </summary>
	internal class ManagedDeflate64Decompressor : ManagedDeflateDecompressor
	{
		public ManagedDeflate64Decompressor() : base ()
		{
		}

		public ManagedDeflate64Decompressor(bool useZlibHeaders) : base (useZlibHeaders)
		{}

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
