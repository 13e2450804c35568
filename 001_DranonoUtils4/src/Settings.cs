/*
 * Reads and writes program settings kept as attributes in an XML file whose root element is
 * settings, with one child element per environment. Init works out a default folder and file name,
 * and it reads the ECOVCONFIG environment variable, which picks the environment element to use
 * instead of Drift. Init uses the web application's physical path when an HTTP request is current,
 * and the program file otherwise. Every getter and setter lowercases its section and key, loads
 * the document lazily through loadDocument, and finds or creates settings/environment/section
 * elements. Setters write the file at once when AutoSave is on, and each save drops the loaded
 * document so the next call rereads the file.
 */
using System;

using System.Xml;

using System.Xml.Serialization;


using System.IO;

using System.Windows.Forms;

using System.Reflection;



namespace Dranono.Utils4
{
	public class Settings : IDisposable
	{
		protected string m_filename;
		protected string m_path;
		protected string m_fullName;
		/// <summary>
		/// Holds the environment element name from ECOVCONFIG; null means the Drift element is
		/// used.
		/// </summary>
		protected string m_ecovConfig;
		protected XmlDocument m_xml;
		/// <summary>
		/// Together with m_openForWrite, this tells loadDocument whether m_xml can be reused or
		/// must be reloaded.
		/// </summary>
		protected bool m_documentLoaded;
		protected bool m_openForWrite;
		/// <summary>
		/// Set on the first Init call, so the path, file name and environment are worked out only
		/// once.
		/// </summary>
		protected bool m_initiated;
		protected bool m_webApp;
		/// <summary>
		/// Gives the default config file name, and its name without extension is the one assembly
		/// the serialization binder allows besides the framework collections.
		/// </summary>
		protected string m_applicationFileName;
		protected bool m_autoSave = true;

		public Settings()
		{
			this.m_filename = "";
			this.m_path = "";
			this.m_fullName = "";
			this.m_ecovConfig = "";
			this.m_xml = null;
			this.m_documentLoaded = false;
			this.m_openForWrite = false;
			this.m_initiated = false;
			this.m_webApp = false;
			// Falls back to the main module's file when there is no entry assembly.
			this.m_applicationFileName = Assembly.GetEntryAssembly()?.Location ?? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
		}

		public Settings(object o)
		{
			this.m_filename = "";
			this.m_path = "";
			this.m_fullName = "";
			this.m_ecovConfig = "";
			this.m_xml = null;
			this.m_documentLoaded = false;
			this.m_openForWrite = false;
			this.m_initiated = false;
			this.m_webApp = false;
			// Names the settings after the assembly that holds the given object's type, not after
			// the entry program.
			this.m_applicationFileName = o.GetType().Assembly.Location;
		}

		public Settings(string path)
		{
			this.m_filename = "";
			// Only the folder is fixed here; Init supplies the default file name.
			this.m_path = path;
			this.m_fullName = "";
			this.m_ecovConfig = "";
			this.m_xml = null;
			this.m_documentLoaded = false;
			this.m_openForWrite = false;
			this.m_initiated = false;
			this.m_webApp = false;
			m_applicationFileName = Assembly.GetEntryAssembly()?.Location ?? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
		}

		public Settings(string path, string filename)
		{
			this.m_filename = filename;
			this.m_path = path;
			this.m_fullName = "";
			this.m_ecovConfig = "";
			this.m_xml = null;
			this.m_documentLoaded = false;
			this.m_openForWrite = false;
			this.m_initiated = false;
			this.m_webApp = false;
			m_applicationFileName = Assembly.GetEntryAssembly()?.Location ?? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
		}

		/// <summary>
		/// Fills only those of m_path and m_filename that are still empty, so values from a
		/// constructor or a setter win; it also reads the environment variable.
		/// </summary>
		protected void Init()
		{
			if(m_initiated) return;

			m_initiated = true;

			string path;
			string filename;
			try
			{
				// With no current HTTP context this member access throws, so desktop programs take
				// the catch path.
				path = System.Web.HttpContext.Current.Request.PhysicalApplicationPath;

				if(path == null) path = FileUtils.ExeDirectory;

				filename = path;

				if(filename[filename.Length - 1] == 
					System.IO.Path.DirectorySeparatorChar)
					filename = filename.Substring(0, filename.Length - 1);

				// The last folder name becomes the stem: a physical path ending in app with a
				// trailing separator is trimmed first and gives app.config.
				filename = string.Format("{0}.config", 
					filename.Substring(filename.LastIndexOf(
					System.IO.Path.DirectorySeparatorChar) + 1));

				// When no .config file exists in the chosen folder the name becomes .cfg, whether
				// or not that file exists either.
				if(!File.Exists(Path.Combine(m_path == "" ? path : m_path, filename)))
					filename = string.Format("{0}.cfg", 
						Path.GetFileNameWithoutExtension(filename));

				m_webApp = true;
			}
			catch(Exception e)
			{
				e.ToString(); // Remove warning

				path = Path.GetDirectoryName(m_applicationFileName);
				// The extension is stripped twice, so Tool.vshost.exe gives Tool.config, and
				// Tool.exe also gives Tool.config.
				filename = string.Format("{0}.config", 
					Path.GetFileNameWithoutExtension(
					Path.GetFileNameWithoutExtension(
					m_applicationFileName)));

				if(!File.Exists(Path.Combine(m_path == "" ? path : m_path, filename)))
					filename = string.Format("{0}.cfg", 
						Path.GetFileNameWithoutExtension(
						Path.GetFileNameWithoutExtension(
						m_applicationFileName)));

				m_webApp = false;
			}

			if(this.m_path == "")
				this.m_path = path;

			if(this.m_filename == "")
				this.m_filename = filename;

			try
			{
				m_ecovConfig = Environment.GetEnvironmentVariable("ECOVCONFIG");;

				// An empty value counts as unset.
				if(m_ecovConfig != null)
					if(m_ecovConfig.Equals(""))
						m_ecovConfig = null;
			}
			catch(Exception e)
			{
				e.ToString(); // Remove warning
				m_ecovConfig = null;
			}
		}

		/// <summary>
		/// Has effect only before the full name is first built, since BuildFullName keeps its first
		/// result.
		/// </summary>
		public void SetFilename(string filename)
		{
			this.m_filename = filename;
		}

		public void SetPath(string path)
		{
			this.m_path = path;
		}

		/// <summary>
		/// Builds m_fullName once and then keeps it. An empty name falls back to ecov.config, and a
		/// rooted file name ignores the folder. For example, folder X with file Y.config gives X
		/// joined with Y.config.
		/// </summary>
		protected void BuildFullName()
		{
			Init();

			if(this.m_fullName.Equals(""))
			{
				if(this.m_path.Equals(""))
				{
					if(this.m_filename.Equals(""))
					{
						this.m_fullName = "ecov.config";
					}
					else
					{
						this.m_fullName = this.m_filename;
					}
				}
				else
				{
					if(this.m_filename.Equals(""))
					{
						this.m_fullName = Path.Combine(m_path, "ecov.config");
					}
					else
					{
						if (Path.IsPathRooted(this.m_filename))
						{
							this.m_fullName = this.m_filename;
						}
						else
						{
							this.m_fullName = Path.Combine(m_path, this.m_filename);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike FullFilename, this runs Init and builds the name first; FullFilename stays empty
		/// until some call has built it.
		/// </summary>
		public string GetFullFileName()
		{
			this.BuildFullName();

			return m_fullName;
		}

		/// <summary>
		/// Gives the file's last write time, or one fixed sentinel date both for a missing file and
		/// for any error.
		/// </summary>
		public DateTime FileChangeDatetime
		{
			get
			{
				try
				{
					Init();

					FileInfo fileInfo = new FileInfo(GetFullFileName());
					if(fileInfo.Exists)
						return fileInfo.LastWriteTime;
					else
						return new DateTime(1900,1,1);  // non existing file
				}
				catch
				{}

				return new DateTime(1900,1,1);
			}
		}

		/// <summary>
		/// Replaces m_xml with a starter document that holds a Drift element, plus one for the
		/// current environment when one is set, and writes it to m_fullName. Only
		/// FileNotFoundException yields false; other errors reach the caller.
		/// </summary>
		private bool GenerateNewDoc()
		{
			try
			{
				string defaultText;

				if(m_ecovConfig == null || m_ecovConfig.Equals(""))
					defaultText = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><settings><Drift><!-- Lägg till inställningar för drift här --></Drift></settings>";
				else
					defaultText = string.Format("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><settings><Drift><!-- Lägg till inställningar för drift här --></Drift><{0}><!-- Lägg till inställningar för test här --></{0}></settings>", 
						m_ecovConfig);

				m_xml.LoadXml(defaultText);
				
				m_xml.Save(m_fullName);
			}
			catch(FileNotFoundException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Makes sure the document has an element for the current environment under settings. When
		/// that element is missing, it is added with a placeholder comment and the file is saved.
		/// With no environment set, this does nothing and returns true.
		/// </summary>
		private bool CheckEcovConfig(out string errMsg)
		{
			errMsg = null;

			if(m_ecovConfig == null)
				return true;
			
			XmlNode node;
			XmlNodeList nodes;

			try
			{
				nodes = m_xml.SelectNodes(string.Format(
					"/settings/{0}", m_ecovConfig));
		
				if (nodes == null || nodes.Count == 0)
					node = null;
				else
					node = nodes.Item(0);
			}
			catch(Exception)
			{
				node = null;
			}

			if(node == null)
			{
				// No node exists with the correct name, Create one
				try
				{
					// If the environment value is not a valid XML name this throws, and the
					// message is returned in errMsg.
					node = m_xml.CreateNode(
						XmlNodeType.Element, m_ecovConfig, "");

					nodes = m_xml.SelectNodes("/settings");

					if(nodes != null && nodes.Count > 0)
					{
						nodes.Item(0).AppendChild(node);

						node = m_xml.CreateNode(XmlNodeType.Comment, "", "");

						node.InnerText = "Lägg till inställningar för test här";

						nodes = m_xml.SelectNodes(string.Format(
							"/settings/{0}", m_ecovConfig));

						if(nodes != null && nodes.Count > 0)
							nodes.Item(0).AppendChild(node);
					}
				}
				catch(Exception e)
				{
					errMsg = "Exception at CheckEcovConfig. " + e.Message;
					return false;
				}

				// Saved at once, so the new element is on disk even if the caller never saves.
				m_xml.Save(m_fullName);
			}

			return true;
		}

		/// <summary>
		/// Loads a fresh document in read mode, so any unsaved changes in memory are lost; load
		/// errors are ignored.
		/// </summary>
		public void Reload()
		{
			m_documentLoaded = false;

			bool docMalformed;
			string errMsg;

			loadDocument(false, out docMalformed, out errMsg);
		}

		/// <summary>
		/// Forces a reload. It returns false with errMsg for a missing file, a missing folder or a
		/// parse error, and true only when the file parsed.
		/// </summary>
		public bool CheckWellFormed(out string errMsg)
		{
			errMsg = "";

			m_documentLoaded = false;

			bool docMalformed;

			if(!loadDocument(false, out docMalformed, out errMsg))
				return false;

			// Returns true only if document is not malformed

			return !docMalformed;
		}
			
		private bool loadDocument(bool openForWrite, out bool documentMalformed, out string errMsg)
		{
			errMsg = null;
			documentMalformed = false;

			// A write request reuses the cached document only if it was loaded for write. A read
			// request accepts either, so a read-loaded document is reloaded and checked by
			// CheckEcovConfig before any edit.
			if(openForWrite)
			{
				if(m_documentLoaded)
					if(m_openForWrite)
						return true;
			}
			else
			{
				if(m_documentLoaded)
					return true;
			}

			m_xml = new XmlDocument();
			BuildFullName();

			try
			{
				m_xml.Load(m_fullName);
			}
			catch(FileNotFoundException e)
			{
				errMsg = "File not found." + e.Message;

				// Read requests fail on a missing file, while write requests create the file with
				// a starter document.
				if(!openForWrite)
					return false;

				if(!GenerateNewDoc())
					return false;
			}
			catch(DirectoryNotFoundException e)
			{
				errMsg = "Directory not found." + e.Message;
				// A missing folder fails in both modes, since GenerateNewDoc could not write
				// there.
				return false;
			}
			catch(XmlException xmlEx)
			{
				documentMalformed = true;
				// For example, a parse error gives the parser's message followed by " at 3:14".
				errMsg = xmlEx.Message + " at " + xmlEx.LineNumber + ":" + 
					xmlEx.LinePosition;;
				return false;
			}

			if(openForWrite)
				if(!CheckEcovConfig(out errMsg))
					return false;

			m_openForWrite = openForWrite;
			m_documentLoaded = true;

			return true;
		}

		public string Filename
		{
			get
			{
				return m_filename;
			}
		}

		public string FullFilename
		{
			get
			{
				return m_fullName;
			}
		}

		public bool AutoSave
		{
			get { return m_autoSave; }
			set { m_autoSave = value; }
		}

		internal XmlDocument doc
		{
			get
			{
				return m_xml;
			}
		}

		/// <summary>
		/// Writes the loaded document, whether it was loaded for read or for write, then clears
		/// both flags so the next access rereads the file. With nothing loaded it writes nothing
		/// and returns true. A failed write returns false but still clears the flags.
		/// </summary>
		internal bool SaveDocument()
		{
			if(!m_documentLoaded)
				return true;

			bool saved = true;
			try
			{
				m_xml.Save(m_fullName);
			}
			catch(Exception)
			{
				saved = false;
			}

			m_openForWrite = false;
			m_documentLoaded = false;
			return saved;
		}

		/// <summary>
		/// Treats name as an XPath relative to parent and returns the first match, or null when
		/// nothing matches or the expression fails.
		/// </summary>
		internal XmlNode GetSubNode(XmlNode parent, string name)
		{
			XmlNode node = null;

			try
			{
				XmlNodeList nodes = parent.SelectNodes(name);
		
				if (nodes != null && nodes.Count > 0)
					node = nodes.Item(0);
			}
			catch(Exception)
			{
				return null;
			}

			return node;
		}

		/// <summary>
		/// Returns the first settings/Drift/section element, or the one under the environment
		/// element when one is set. It returns null when loading fails, nothing matches or section
		/// is not a valid XPath step.
		/// </summary>
		internal XmlNode GetNode(string section, bool openForWrite)
		{
			XmlNode node = null;
			Init();

			XmlNodeList nodes;
			bool docMalformed;

			string errMsg = null;

			if(!loadDocument(openForWrite, out docMalformed, out errMsg))
				return null;

			try
			{
				if(m_ecovConfig == null)
				{
					// Get node in "Drift"

					nodes = m_xml.SelectNodes(string.Format(
						"/settings/Drift/{0}", section));

					if (nodes != null && nodes.Count > 0)
						node = nodes.Item(0);
				}
				else
				{
					// Get node for correct config

					nodes = m_xml.SelectNodes(string.Format("/settings/{0}/{1}", 
						m_ecovConfig, section));

					if (nodes != null && nodes.Count > 0)
						node = nodes.Item(0);
				}
			}
			catch(Exception)
			{
				return null;
			}

			return node;
		}

		internal XmlNode GetNode(string section, string collectionName, 
			int index, bool openForWrite)
		{
			XmlNode node = null;
			Init();

			XmlNodeList nodes;
			bool docMalformed;
			string errMsg;

			if(!loadDocument(openForWrite, out docMalformed, out errMsg))
				return null;

			try
			{
				if(m_ecovConfig == null)
				{
					nodes = m_xml.SelectNodes(string.Format(
						"/settings/Drift/{0}/{1}", section, collectionName));

					// XmlNodeList.Item gives null for an index outside 0 to Count-1, so asking for
					// index 3 in a collection of 2 yields null.
					if (nodes != null && nodes.Count > 0)
						node = nodes.Item(index);
				}
				else
				{
					nodes = m_xml.SelectNodes(string.Format(
						"/settings/{0}/{1}/{2}", m_ecovConfig, 
						section, collectionName));

					if (nodes != null && nodes.Count > 0)
						node = nodes.Item(index);
				}
			}
			catch(Exception)
			{
				return null;
			}

			return node;
		}

		/// <summary>
		/// Counts the collection elements under the section: -1 means the load or the expression
		/// failed, and 0 means there are no items.
		/// </summary>
		private int GetCollectionNodeSize(string section, string collectionName, 
			bool openForWrite)
		{
			Init();

			XmlNodeList nodes;
			bool docMalformed;
			string errMsg;

			if(!loadDocument(openForWrite, out docMalformed, out errMsg))
				return -1;

			try
			{
				if(m_ecovConfig == null)
				{
					nodes = m_xml.SelectNodes(string.Format(
						"/settings/Drift/{0}/{1}", section, collectionName));
				}
				else
				{
					nodes = m_xml.SelectNodes(string.Format(
						"/settings/{0}/{1}/{2}", m_ecovConfig, 
						section, collectionName));
				}
			}
			catch(Exception)
			{
				return -1;
			}

			if(nodes == null)
				return -1;

			return nodes.Count;
		}

		internal XmlNode CreateNode(string section, bool openForWrite)
		{
			Init();

			XmlNodeList nodes;
			bool docMalformed;
			string errMsg;

			if(!loadDocument(openForWrite, out docMalformed, out errMsg))
				return null;

			// The element is created with an empty namespace; whether it is saved is up to the
			// caller.
			XmlNode node = m_xml.CreateNode(XmlNodeType.Element, section, "");

			if(m_ecovConfig == null)
			{
				nodes = m_xml.SelectNodes("/settings/Drift");

				if(nodes != null && nodes.Count > 0)
					nodes.Item(0).AppendChild(node);
			}
			else
			{
				nodes = m_xml.SelectNodes(string.Format(
					"/settings/{0}", m_ecovConfig));

				if(nodes != null && nodes.Count > 0)
					nodes.Item(0).AppendChild(node);
			}

			return node;
		}

		/// <summary>
		/// Each call appends a new collection element, so repeated calls grow the collection; a
		/// missing section is created first.
		/// </summary>
		internal XmlNode CreateNode(string section, 
			string collectionName, bool openForWrite)
		{
			XmlNode node = null;
			Init();

			XmlNodeList nodes;
			bool docMalformed;
			string errMsg;

			if(!loadDocument(openForWrite, out docMalformed, out errMsg))
				return null;

			XmlNode collNode = m_xml.CreateNode(
				XmlNodeType.Element, collectionName, "");

			if(m_ecovConfig == null)
			{
				nodes = m_xml.SelectNodes(string.Format(
					"/settings/Drift/{0}", section));

				if (nodes != null && nodes.Count > 0)
					node = nodes.Item(0);
			}
			else
			{
				nodes = m_xml.SelectNodes(string.Format(
					"/settings/{0}/{1}", m_ecovConfig, section));

				if (nodes != null && nodes.Count > 0)
					node = nodes.Item(0);
			}

			if(node == null)
				node = CreateNode(section, openForWrite);

			node.AppendChild(collNode);

			return collNode;
		}
 
		/// <summary>
		/// Reads one attribute of the section element. The result is invalid when the section or
		/// the attribute is missing, when any error occurs, or when the value is empty.
		/// </summary>
		private SettingsValue GetValue(string section, string key)
		{
			SettingsValue sv = new SettingsValue();

			section = section.ToLower();
			key = key.ToLower();

			sv.m_valid = false;
			sv.m_value = "";

			XmlNode node;

			try
			{
				node = GetNode(section, false);

				if(node == null)
					return sv;
			
				// A missing attribute makes GetNamedItem return null, so .Value throws and the
				// catch returns an invalid result.
				sv.m_value = node.Attributes.GetNamedItem(key).Value;
			}
			catch(Exception)
			{
				return sv;
			}

			if(sv.m_value == null)
				return sv;
			// An empty attribute counts as absent, so callers get their default value.
			if(sv.m_value == "")
				return sv;

			sv.m_valid = true;
			return sv;
		}

		public string GetString(string section, string key, string defValue = null)
		{
			SettingsValue sv = GetValue(section, key);
			if(!sv.m_valid)
				return defValue;

			return sv.m_value;
		}

		public int GetInt(string section, string key, int defValue)
		{
			int intValue;
			SettingsValue sv = GetValue(section, key);

			if(!sv.m_valid)
				return defValue;

			try
			{
				// The text "12" gives 12, while "12.5" or "abc" fall back to defValue.
				intValue = Int32.Parse(sv.m_value);
			}
			catch(Exception)
			{
				intValue = defValue;
			}

			return intValue;
		}

		public bool GetBool(string section, string key, bool defValue = false)
		{
			bool boolValue;
			SettingsValue sv = GetValue(section, key);

			if(!sv.m_valid)
				return defValue;

			try
			{
				// Boolean.Parse takes True or False in any case, which matches what SetBool
				// writes; "1" or "yes" give defValue.
				boolValue = Boolean.Parse(sv.m_value);
			}
			catch(Exception)
			{
				boolValue = defValue;
			}

			return boolValue;
		}

		/// <summary>
		/// Undoes SetSerialized: Base64 text to bytes, then GZip decompression, then
		/// BinaryFormatter. Any failure, including a type the binder refuses, returns defValue.
		/// </summary>
		public object GetSerialized(string section, string key, object defValue)
		{
			object value;
			SettingsValue sv = GetValue(section, key);

			if(!sv.m_valid)
				return defValue;

			try
			{
				using (MemoryStream stream = new MemoryStream(
					Convert.FromBase64String(sv.m_value)))
				{
					System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = 
						new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

					using (System.IO.Compression.GZipStream unzip = 
						new System.IO.Compression.GZipStream(stream, 
							System.IO.Compression.CompressionMode.Decompress))
					{
						bf.AssemblyFormat = System.Runtime.Serialization.Formatters.
							FormatterAssemblyStyle.Simple;
						bf.Binder = new SerializedValueBinder(
							Path.GetFileNameWithoutExtension(m_applicationFileName));

						value = bf.Deserialize(unzip);
					}
				}
			}
			catch(Exception)
			{
				return defValue;
			}

			return value;
		}

		/// <summary>
		/// Opens the document for write, creates the section when it is missing, and sets the
		/// attribute.
		/// </summary>
		private bool SetValue(string section, string key, string strValue)
		{
			section = section.ToLower();
			key = key.ToLower();

			XmlNode node = this.GetNode(section, true);

			if(node == null)
			{
				try
				{
					node = CreateNode(section, true /*open for write*/);
				}
				catch(Exception)
				{
					return false;
				}

				if(node == null)
					return false;
			}

			XmlAttribute attr;
			attr = m_xml.CreateAttribute(key);
			attr.InnerText = strValue;
			// SetNamedItem replaces an attribute of the same name, so each key holds one value.
			node.Attributes.SetNamedItem(attr);

			// With AutoSave on, each set writes the whole file and drops the cached document, so
			// the next call reloads it.
			if(AutoSave)
				return this.SaveDocument();

			return true;
		}

		public void Save()
		{
			SaveDocument();
		}

		public bool SetString(string section, string key, string strValue)
		{
			return SetValue(section, key, strValue);
		}

		public bool SetInt(string section, string key, int intValue)
		{
			string strValue = intValue.ToString();

			return SetValue(section, key, strValue);
		}

		public bool SetBool(string section, string key, bool boolValue)
		{
			string strValue = boolValue.ToString();

			return SetValue(section, key, strValue);
		}

		/// <summary>
		/// Binary-formats the value through a GZip stream and stores the compressed bytes as Base64
		/// text.
		/// </summary>
		public bool SetSerialized(string section, string key, object value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = 
					new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

				using (System.IO.Compression.GZipStream zip = 
					new System.IO.Compression.GZipStream(stream, 
					System.IO.Compression.CompressionMode.Compress))
				{
					bf.AssemblyFormat = System.Runtime.Serialization.Formatters.
						FormatterAssemblyStyle.Simple;

					bf.Serialize(zip, value);
				}
 
				// Read only after the GZipStream is disposed, since disposal writes the last
				// compressed block; MemoryStream.ToArray still works once the stream is closed.
				byte[] bytes = stream.ToArray();

				return SetValue(section, key, Convert.ToBase64String(bytes));
			}
		}


		public int GetCollectionSize(string section, string collectionName)
		{
			section = section.ToLower();
			collectionName = collectionName.ToLower();

			try
			{
				// The collection is only read here, so the document is loaded in read mode.
				return GetCollectionNodeSize(section, collectionName, false);
			}
			catch(Exception)
			{}

			return -1;
		}

		public SettingsCollectionItem GetCollectionItem(string section, 
			string collectionName, int index)
		{
			section = section.ToLower();
			collectionName = collectionName.ToLower();

			try
			{
				// Loads in write mode, which adds the environment element if it is missing; null
				// means the index is out of range or an error occurred.
				XmlNode node = GetNode(section, collectionName, index, true);
			
				if(node == null)
					return null;

				return new SettingsCollectionItem(this, node);
			}
			catch(Exception)
			{}

			return null;
		}

		public SettingsCollectionItem AddCollectionItem(string section, 
			string collectionName)
		{
			section = section.ToLower();
			collectionName = collectionName.ToLower();

			try
			{
				XmlNode node = CreateNode(section, collectionName, true);
			
				if(node == null)
					return null;

				return new SettingsCollectionItem(this, node);
			}
			catch(Exception)
			{}

			return null;
		}


		/// <summary>
		/// Saves any loaded document, so leaving a using block writes pending changes even with
		/// AutoSave off.
		/// </summary>
		public void Dispose()
		{
			SaveDocument();
		}

		/// <summary>
		/// Lets a serialized value hold only the program's own types and the generic collections,
		/// so the file can't make the formatter build any other type.
		/// </summary>
		private sealed class SerializedValueBinder : System.Runtime.Serialization.SerializationBinder
		{
			private string m_assemblyName;

			public SerializedValueBinder(string assemblyName)
			{
				m_assemblyName = assemblyName;
			}

			/// <summary>
			/// Returning null lets the formatter resolve the type itself. Any other assembly
			/// throws, which GetSerialized turns into its default value.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Reduces a full display name such as "mscorlib, Version=…, Culture=…" to its
				// simple name, "mscorlib".
				string name = new AssemblyName(assemblyName).Name;
				if(name == m_assemblyName)
					return null;
				if((name == "mscorlib" || name == "System") && 
					typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal))
					return null;
				throw new System.Runtime.Serialization.SerializationException(
					"Type not allowed in a settings value: " + typeName);
			}
		}
	}
}
