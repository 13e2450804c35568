namespace Six.Renlefen.Client1
{
	/// <summary>
	/// State of the command a caller waits for: the reply message, and whether a reply came.
	/// </summary>
	internal class Response
	{
		public Message msg;
		public volatile bool Finished;
		public volatile bool Waiting;

		/// <summary>
		/// Status of the reply, 0 when there is none.
		/// </summary>
		public int Result
		{
			get { return msg == null ? 0 : msg.Result; }
		}

		public void Init(Message m)
		{
			msg = m;
		}
	}
}
