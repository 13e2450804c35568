using System;
using System.Data;

namespace Six.Utils.IQ
{
	/// <summary>
	/// A cached query result.
	/// </summary>
	internal class SIXIQCacheEntry {
		public DataSet data;
		public DateTime validTo;
		public DateTime timeStamp;
	}
}
