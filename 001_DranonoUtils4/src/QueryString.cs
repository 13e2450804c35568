using System.Collections.Specialized;
using System.Web;

namespace Dranono.Utils4
{
	/// <summary>
	/// Splits a query string (name=value pairs joined by '&amp;', without the leading '?').
	/// </summary>
	public static class QueryString
	{
		public static NameValueCollection Parse(string query)
		{
			return HttpUtility.ParseQueryString(query);
		}
	}
}
