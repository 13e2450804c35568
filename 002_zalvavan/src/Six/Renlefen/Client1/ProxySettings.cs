namespace Six.Renlefen.Client1
{
	/// <summary>
	/// HTTP proxy to tunnel the connection through with CONNECT.
	/// </summary>
	public class ProxySettings
	{
		public string Address;
		public int Port;
		public string Username;
		public string Password;
		public string Type;
	}
}
