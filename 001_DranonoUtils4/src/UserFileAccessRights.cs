using System;
using System.IO;

namespace Dranono.Utils4
{
	/// <summary>
	/// Tells whether the current user may read or write a file or folder, by trying it. The path must
	/// exist: a missing one throws FileNotFoundException, and callers then ask about its folder.
	/// </summary>
	public class UserFileAccessRights
	{
		private string m_path;
		private bool m_isDir;

		public UserFileAccessRights(string path)
		{
			m_isDir = Directory.Exists(path);
			if (!m_isDir && !File.Exists(path))
				throw new FileNotFoundException("Path not found", path);
			m_path = path;
		}

		public bool canRead()
		{
			try
			{
				if (m_isDir)
					Directory.GetFileSystemEntries(m_path);
				else
					using (new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
				return true;
			}
			catch (Exception) { return false; }
		}

		public bool canWrite()
		{
			try
			{
				if (m_isDir)
				{
					string probe = Path.Combine(m_path, Guid.NewGuid().ToString("N") + ".tmp");
					using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
				}
				else
					using (new FileStream(m_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
				return true;
			}
			catch (Exception) { return false; }
		}
	}
}
