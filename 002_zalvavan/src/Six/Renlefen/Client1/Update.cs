namespace Six.Renlefen.Client1
{
	/// <summary>
	/// One record update: its kind, record id, the fields it carries and the record key.
	/// </summary>
	public class Update
	{
		public UpdateType UpdateType;
		public ulong RecordId;
		public Field[] Fields;
		public string Key;
	}
}
