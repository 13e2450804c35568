using System;
using System.Text;

namespace Dranono.Utils4
{
	class EfixField
	{
		public int FieldType;
		public string Value;
		
		/// <summary>
		/// Create field from input buffer
		/// </summary>
		/// <param name="buf"></param>
		/// <param name="len"></param>
		internal EfixField(Char[] buf, int len)
		{
			// Split at the first '=' only, so a value that itself holds '=' is kept whole.
			string fix = new string(buf, 0, len);
			string[] kvp = fix.Split("=".ToCharArray(), 2);
			if (kvp.Length < 2)
				throw new FormatException("field without '=' separator");

			// Throws FormatException on a non-numeric tag and OverflowException past int range.
			FieldType = int.Parse(kvp[0]);
			Value = kvp[1];
		}
		
		/// <summary>
		/// create from explicit type and value
		/// </summary>
		/// <param name="type"></param>
		/// <param name="value"></param>
		internal EfixField(int type, string value)
		{
			FieldType = type;
			Value = value;
		}

		/// <summary>
		/// delineated utf8 encoding of field name/value pair
		/// </summary>
		/// <param name="sb"></param>
		public void serialize(StringBuilder sb)
		{
			sb.Append(FieldType.ToString());
			sb.Append('=');
			sb.Append(Value);
			sb.Append('\u0001');
		}
		
		public static void serialize(StringBuilder sb, int type, string value)
		{
			sb.Append(type.ToString());
			sb.Append('=');
			sb.Append(value);
			sb.Append('\u0001');
		}
	}
}
