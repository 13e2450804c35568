using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System;

namespace Dranono.Utils4
{
	public class FileUtils
	{
		public static bool HasExclusiveAccess(string fileName)
		{
			try
			{
				// A read-only file cannot be opened for writing, so only read access is asked for;
				// FileShare.None still fails if any other handle is open.
				if ((File.GetAttributes(fileName) & FileAttributes.ReadOnly) != 0)
				{
					using (new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
					{
					}
				}
				else
				{
					using (new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					{
					}
				}
			}
			catch (Exception)
			{
				// Any failure counts as no access, including a missing file or a bad path.
				return false;
			}
			return true;
		}
		
		
		public static bool IsDirectoryEmpty(string dir)
		{
			DirectoryInfo di = new System.IO.DirectoryInfo(dir);
			
			// Only files are counted; a folder holding just subfolders counts as empty.
			return (di.GetFiles().Length == 0);
		}
		
		/// <summary>
		///	creates given directory (if it doesn't already exist) for fileName. 
		/// </summary>
		/// <returns>true if created a new directory, false if it already existed</returns>
		public static bool CheckAndCreateFileDirectory(string fileName)
		{
			FileInfo fileInfo = new FileInfo(fileName);
			// Directory is null for a root path, which throws here.
			if (fileInfo.Directory.Exists)
				return false;
			
			fileInfo.Directory.Create();
			return true;
		}
		
		/// <summary>
		///	creates given directory (if it doesn't already exist).
		/// </summary>
		/// <returns>true if created a new directory, false if it already existed</returns>
		public static bool CheckAndCreateDirectory(string directory)
		{
			if (Directory.Exists(directory))
				return false;
			
			Directory.CreateDirectory(directory);
			return true;
		}
		
		/// <summary>
		/// our executable directory
		/// </summary>
		/// <returns></returns>
		public static string ExeDirectory
		{
			get
			{
				// GetEntryAssembly is null when called from unmanaged hosts, which throws here.
				return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			}
		}
		
		/// <summary>
		/// changes the current directory to our exe directory
		/// </summary>
		public static void ChangeToExeDirectory()
		{
			Environment.CurrentDirectory = ExeDirectory;
		}
		
		/// <summary>
		/// Find a unique filename starting with the input name
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static string FindUniqueFileName(string filename)
		{
		
			bool changedFilename = false;
			if (!File.Exists(filename)) return filename;
		
			// split out constituent parts
			Regex pattern = new Regex(@" \(([0-9]+)\)");
			string basename = Path.GetFileNameWithoutExtension(filename);
		
			Match match = pattern.Match(basename);
			int objectNumber;
		
			// The pattern matches the first " (n)" anywhere in the name, not only at the end;
			// Replace rewrites every match. For example "a (2).txt" becomes "a (3).txt".
			if (match.Success && int.TryParse(match.Groups[1].Value, out objectNumber)) // check if filename ends with ' (number)'
			{
				objectNumber++; // increment object number
				// replace number with new one
				basename = pattern.Replace(basename, string.Format(" ({0})", objectNumber));
				// record for later...
				changedFilename = true;
			}
		
			// A name with no number gets " (1)", so "a.txt" is tried next as "a (1).txt".
			if (!changedFilename)
			{
				basename += " (1)";
			}
		
			// recurse
			return FindUniqueFileName(Path.Combine(Path.GetDirectoryName(filename),
			                         basename + Path.GetExtension(filename)));
		
		}
		
		public static bool hasFileWriteAccess(string filename)
		{
			try
			{
				// current dr or parent if file doesn't exist
				UserFileAccessRights fileAAR = new UserFileAccessRights(filename);
			
				// return permission
				return fileAAR.canWrite();
			}
			catch (FileNotFoundException)
			{
				// A missing file falls back to checking its parent folder, as the rights of a new
				// file there.
				UserFileAccessRights fileAAR = new UserFileAccessRights(Path.GetDirectoryName(filename));
			
				// return permission
				return fileAAR.canWrite();
			}
		}
		
		public static bool hasFileReadAccess(string filename)
		{
			try
			{
				// current dr or parent if file doesn't exist
				UserFileAccessRights fileAAR = new UserFileAccessRights(filename);
			
				// return permission
				return fileAAR.canRead();
			}
			catch (FileNotFoundException)
			{
				UserFileAccessRights fileAAR = new UserFileAccessRights(Path.GetDirectoryName(filename));
			
				// return permission
				return fileAAR.canRead();
			}
		}

	}
}
