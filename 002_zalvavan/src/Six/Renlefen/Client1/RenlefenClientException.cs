using System;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// This is the exception thrown whenever a messages
	/// of type "Exception" is encountered during a communication
	/// session. This means that the server threw an exception due to some
	/// cause of failure on the server.
	/// </summary>
	public class RenlefenClientException : Exception
	{
		/// <summary>
		/// Error code reported by the server alongside the message text.
		/// </summary>
		public int ErrorCode;

		public RenlefenClientException(int errorCode, string errorMessage) : base(errorMessage)
		{
			this.ErrorCode= errorCode;
		}
	}
}
