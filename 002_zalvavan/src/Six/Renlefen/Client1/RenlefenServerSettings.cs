using System;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Class used to specify information about how
	/// the Six.Renlefen library should connect to a Renlefen
	/// server. The class is used to specify all of
	/// port, address, protocol version, compression, username
	/// and password.
	/// With this class, you can connect to a Renlefen server
	/// by first constructing this object and then
	/// giving it to the RenlefenClient's contructor
	/// </summary>
	public class RenlefenServerSettings
	{
		/// <summary>
		/// Address of server instance you wish to connect to
		/// </summary>
		public string Address;

		/// <summary>
		/// Port on server instance you wish to connect to
		/// </summary>
		public int Port;

		/// <summary>
		/// Whether compression is on
		/// </summary>
		public bool Compressed;

		/// <summary>
		/// Username to use when connecting
		/// </summary>
		public string Username;

		/// <summary>
		/// Password to use during authentication
		/// </summary>
		public string Password;

		/// <summary>
		/// Which protocol version should be used during communication
		/// </summary>
		public int Version = 1;
	}
}
