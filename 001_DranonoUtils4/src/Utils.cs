using System;

namespace Dranono.Utils4
{
	public static class Utils
	{
		/// <summary>
		/// The mirror of ZabbixAgent.base64Encode: UTF-8 text from base64, "" for bad input.
		/// </summary>
		public static string base64Decode(string data)
		{
			try
			{
				return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data));
			}
			catch { return ""; }
		}
	}
}
