using System;

namespace Six.Utils.IQ
{
	/// <summary>
	/// An error from SIX IQ. Code is the status code of the reply (403: the ticket is no longer
	/// valid, log in again), 0 when the reply could not be read.
	/// </summary>
	public class IQException : Exception {
		public int Code { get; private set; }

		public IQException(string message) : this(0, message) {
		}

		public IQException(int code, string message) : base(message) {
			Code = code;
		}
	}
}
