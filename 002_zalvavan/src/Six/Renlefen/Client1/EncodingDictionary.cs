using System.Collections.Generic;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Strings the server has defined by id for dictionary-encoded fields.
	/// </summary>
	internal class EncodingDictionary
	{
		private readonly Dictionary<ulong, string> m_values = new Dictionary<ulong, string>();

		public void SetValue(ulong id, string value)
		{
			m_values[id] = value;
		}

		public void GetValue(ulong id, out string value)
		{
			if (!m_values.TryGetValue(id, out value))
				value = null;
		}
	}
}
