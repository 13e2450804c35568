using System;

namespace Dranono.Utils4
{
	/// <summary>
	/// Thrown by ZabbixAgent when it is used in the wrong state.
	/// </summary>
	public class ZabbixAgentException : Exception
	{
		public ZabbixAgentException(string errMsg)
			: base(errMsg)
		{
		}
	}

	/// <summary>
	/// Thrown by ZabbixAgent for a bad argument.
	/// </summary>
	public class ZabbixAgentArgumentException : ArgumentException
	{
		public ZabbixAgentArgumentException(string errMsg)
			: base(errMsg)
		{
		}
	}
}
