namespace Six.Renlefen.Client1
{
	/// <summary>
	/// The reply being processed: status, text, cookie and where its body lies in Data.
	/// </summary>
	internal class Message
	{
		public int Result;
		public string Response;
		public int Cookie;
		public Subscription Subscription;
		public byte[] Data;
		public int Start;
		public int Length;
	}
}
