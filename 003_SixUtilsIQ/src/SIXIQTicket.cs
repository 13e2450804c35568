using System;

namespace Six.Utils.IQ
{
	/// <summary>
	/// One login at SIX IQ: the ticket, how long it holds and the sequence number of its queries.
	/// Serialized by TicketCacheBackup.
	/// </summary>
	[Serializable]
	internal class SIXIQTicket {
		public string username;
		public string ticket;
		public DateTime validTime;
		public DateTime loginTime;
		public long requestId;
	}
}
