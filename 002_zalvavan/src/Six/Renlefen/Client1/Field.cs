namespace Six.Renlefen.Client1
{
	/// <summary>
	/// A field value of a record; Value is null for a null field.
	/// </summary>
	public class Field
	{
		public FieldInfo FieldInfo;
		public object Value;
	}
}
