namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Description of one field of a field set; Id is its position in the set.
	/// </summary>
	public class FieldInfo
	{
		public int Id;
		public string Nm;
		public FieldFlags Flags;
		public int KeyNum;
		public int SortNum;
		public FieldType Type;
		public int Length;
	}
}
