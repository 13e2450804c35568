/*
 * Exception type that carries only a caller-supplied message.
 */
using System;

namespace Dranono.Utils4
{	
	public class ApiWatchException : Exception
	{	
		public ApiWatchException(String errMsg)
			:base(errMsg)
		{
			
		}
	}
}
