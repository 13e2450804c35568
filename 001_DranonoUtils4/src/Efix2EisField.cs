/*
 * Holds a field's number, name and .NET type; only code in this assembly can create one.
 */
using System;

namespace Dranono.Utils4
{
	public class Efix2EisField
	{
		public int		Number;
		public String	Name;
		public Type		Type;

		internal Efix2EisField(int _number, String _name, Type _type)
		{
			Number = _number;
			Name = _name;
			Type = _type;
		}
	}
}
