using System;
using System.IO;

namespace Dranono.Utils4
{
	/// <summary>
	/// Packs values into a memory stream in call order and reads them back in the same order.
	/// Numbers go through BitConverter, so byte order is the machine's. Writes and reads share one
	/// stream position. The first read call (Get, GetBytes or Eof) rewinds to the start. After
	/// that, Add writes at the read position and overwrites data, until Clear returns the buffer to
	/// write mode.
	/// </summary>
	public class LegacyBuffer {
		private MemoryStream m_buffer = null;
		private Logger m_logger = null;
		private int m_initialSize;
		private Boolean m_getFlag = false;			// Resettaa pointteri GetBytes/Get/Eof yhteydessä
	
		/// <summary>
		/// A given array is written at position 0, and the position stays at its end, so later Add
		/// calls append after it.
		/// </summary>
		private void init(int initialSize, Logger logger, byte[] buffer) {
			m_getFlag = false;
			m_initialSize = initialSize;
			m_buffer = new MemoryStream(m_initialSize); 
			if (buffer != null) {
				m_buffer.Write(buffer, 0, buffer.Length);
			}
			m_logger = logger; 
		}
		private void init(int initialSize, Logger logger, byte[] buffer, int length) {
			m_getFlag = false;
			m_initialSize = initialSize;
			m_buffer = new MemoryStream(m_initialSize);
			if (buffer != null) {
				m_buffer.Write(buffer, 0, length);
			}
			m_logger = logger;
		}
		public LegacyBuffer() {
			init(4096, null, null);
		}
		public LegacyBuffer(int initialSize) { 
			init(initialSize, null, null);
		}
		public LegacyBuffer(Logger logger) { 
			init(4096, logger, null);
		}
		public LegacyBuffer(int initialSize, Logger logger) { 
			init(initialSize, logger, null);
		}
		public LegacyBuffer(byte[] buffer) { 
			// Capacity grows to fit the array: a 6000-byte array gives capacity 6000, a 100-byte
			// array keeps 4096. A null array throws here, before init runs.
			int size = 4096;
			if (buffer.Length > size) { size = buffer.Length; };
			init(size, null, buffer);
		}
		public LegacyBuffer(byte[] buffer, int length) { 
			int size = 4096;
			if (buffer.Length > size) { size = buffer.Length; };
			// Only length bytes are copied, but capacity is sized from the whole array.
			init(size, null, buffer, length);
		}
		public LegacyBuffer(int initialSize, byte[] buffer) { 
			if (buffer.Length > initialSize) { initialSize = buffer.Length; };
			init(initialSize, null, buffer);
		}
		public LegacyBuffer(Logger logger, byte[] buffer) { 
			int size = 4096;
			if (buffer.Length > size) { size = buffer.Length; };
			init(4096, logger, buffer);
		}
		public LegacyBuffer(int initialSize, Logger logger, byte[] buffer) { 
			if (buffer.Length > initialSize) { initialSize = buffer.Length; };
			init(initialSize, logger, buffer);
		}

		/// <summary>
		///     Clears out the contents of the buffer
		/// </summary>
		public void Clear() {
			// Starts an empty stream with the original capacity and returns to write mode, so the
			// next read rewinds again.
			m_buffer.Close();
			m_buffer = new MemoryStream(m_initialSize); 
			m_getFlag = false;
		}

		/// <summary>
		///     Packs byte value to the buffer
		/// </summary>
		/// <param name="b">Value to pack</param>
		public void Add(byte b) {
			if (m_logger != null) {
				// Frame 1 is the calling method; for the typed Add overloads that is the overload
				// itself, e.g. Add with System.Int32. A caller without parameters logs an empty
				// type.
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1, true);
				String fName = sf.GetMethod().Name;
				System.Reflection.ParameterInfo[] pars = sf.GetMethod().GetParameters();
				String paramType = pars.Length > 0 ? pars[0].ParameterType.ToString() : "";
				m_logger.lprintf("{0}({1}):1 byte", fName, paramType);
				byte[] logbuf = new byte[1]; 
				logbuf[0] = b;
				m_logger.hexdump(logbuf);
			}
			m_buffer.WriteByte(b);
		}
	
		/// <summary>
		///     Packs byte array to the buffer
		/// </summary>
		/// <param name="arr">Value to pack</param>
		public void Add(byte[] arr) {
			if (m_logger != null) {
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1, true);
				String fName = sf.GetMethod().Name;
				System.Reflection.ParameterInfo[] pars = sf.GetMethod().GetParameters();
				String paramType = pars.Length > 0 ? pars[0].ParameterType.ToString() : "";
				m_logger.lprintf("{0}({1}):{2} bytes", fName, paramType, arr.Length);
				m_logger.hexdump(arr);
			}
			m_buffer.Write(arr, 0, arr.Length);
		}
	
		/// <summary>
		///     Packs char to the buffer
		/// </summary>
		/// <param name="c">Value to pack</param>
		public void Add(char c) {
			char[] c2 = new char[1]{c};
			// Encoding.Default is the system ANSI code page, so the number of bytes per char
			// depends on the machine.
			Add(System.Text.Encoding.Default.GetBytes(c2));
		}
	
		/// <summary>
		///     Packs int value to the buffer
		/// </summary>
		/// <param name="i">Value to pack</param>
		public void Add(int i) {
			Add(BitConverter.GetBytes(i));
		}
	
		/// <summary>
		///     Packs long value to the buffer
		/// </summary>
		/// <param name="i">Value to pack</param>
		public void Add(long i) {
			Add(BitConverter.GetBytes(i));
		}

		/// <summary>
		///     Packs ushort value to the buffer
		/// </summary>
		/// <param name="w">Value to pack</param>
		public void Add(ushort w) {
			Add(BitConverter.GetBytes(w));
		}
	
		/// <summary>
		///     Packs u32 value to the buffer
		/// </summary>
		/// <param name="w">Value to pack</param>
		public void Add(uint w) {
			Add(BitConverter.GetBytes(w));
		}
	
		/// <summary>
		///     Packs float value to the buffer
		/// </summary>
		/// <param name="f">Value to pack</param>
		public void Add(float f) {
			Add(BitConverter.GetBytes(f));
		}
			
		/// <summary>
		///     Packs double value to the buffer
		/// </summary>
		/// <param name="d">Value to pack</param>
		public void Add(double d) {
			Add(BitConverter.GetBytes(d));
		}

		/// <summary>
		///     Packs decimal value to the buffer
		/// </summary>
		/// <param name="d">Value to pack</param>
		public void Add(decimal d) {
			// GetBits always returns four ints (three magnitude words and a flags word), so this
			// writes 16 bytes, matching Get(out decimal).
			int[] ints = decimal.GetBits(d);
			byte[] bytes = new byte[ints.Length * 4];
			for (int i=0; i<ints.Length; ++i) {
				byte[] b2 = BitConverter.GetBytes(ints[i]);
				for (int j=0; j<b2.Length; ++j) {
					bytes[i*4+j] = b2[j];
				}
			}
			Add(bytes);
		}
	
		/// <summary>
		///     Packs DateTime value to the buffer
		/// </summary>
		/// <param name="d">Value to pack</param>
		public void Add(DateTime d) {
			// Stored as an 8-byte OLE Automation date, so the value comes back at about
			// millisecond resolution and without its DateTimeKind.
			Add(BitConverter.GetBytes(d.ToOADate()));
		}
	
		/// <summary>
		///     Packs string to the buffer, up to 4GB string
		/// </summary>
		/// <param name="s">Value to pack</param>
		public void Add(string s) {
			// The prefix is the encoded byte count as a 4-byte uint, as Get(out string) reads it.
			byte[] b = System.Text.Encoding.Default.GetBytes(s);
			Add((uint)b.Length);
			Add(b);
		}

		/// <summary>
		///     Packs a string up to 255 chars to the buffer
		/// </summary>
		/// <param name="s">Value to pack</param>
		public void AddString256(string s) {
			// The prefix is one byte holding the encoded byte count: "abc" packs as 3 followed by
			// three bytes.
			byte[] b = System.Text.Encoding.Default.GetBytes(s);
			if (b.Length > 255) {
				throw new ArgumentException("AddString256: String parameter longer than 255 bytes");
			}
			byte len = (byte)b.Length;
			Add(len);
			Add(b);
		}
	
		/// <summary>
		///     Packs a string up to 64KB to the buffer
		/// </summary>
		/// <param name="s">Value to pack</param>
		public void AddString64K(string s) {
			// The prefix is the encoded byte count as a 2-byte ushort, so 65535 bytes is the limit.
			byte[] b = System.Text.Encoding.Default.GetBytes(s);
			if (b.Length > 65535) {
				throw new ArgumentException("AddString64K: String parameter longer than 65535 bytes");
			}
			ushort len = (ushort)b.Length;
			Add(len);
			Add(b);
		}
	
		/// <summary>
		///     Returns a copy of the data inside the buffer
		/// </summary>
		/// <returns>Returns a byte array of the contents of the buffer</returns>
		/// <remarks>Clears the buffer in the process</remarks>
		public byte[] GetBytes() {
			// Reads the whole length from the current position, so it expects nothing to have been
			// read yet. After earlier Get calls the read falls short and it throws. An empty
			// buffer throws EOF. The buffer is cleared on every path.
			if (!m_getFlag) {
				m_buffer.Seek(0, SeekOrigin.Begin);
				m_getFlag = true;
			}
			byte[] b = new byte[m_buffer.Length];
			int numread = m_buffer.Read(b, 0, (int)m_buffer.Length);
			if (numread == 0) {
				Clear();
				throw new ApplicationException("GetBytes: Reached EOFs");
			}
			if (numread != m_buffer.Length) {
				Clear();
				throw new ApplicationException("GetBytes: Didn't get requested amount of bytes");
			}
			// The copy is taken first; clearing leaves the buffer empty and in write mode.
			Clear();
			if (m_logger != null) {
				m_logger.lprintf("GetBytes: {0} bytes", b.Length);
				m_logger.hexdump(b);
			}
			return b;
		}
	
		//
		// GETTERS
		//
	
		/// <summary>
		///     Gets a byte from a buffer
		/// </summary>
		/// <param name="b">Byte returned</param>
		public void Get(out byte b) {
			if (!m_getFlag) {
				m_buffer.Seek(0, SeekOrigin.Begin);
				m_getFlag = true;
			}
			b = 0;
			int c = m_buffer.ReadByte();
			// ReadByte returns -1 at end of stream.
			if (c == -1) {
				throw new ApplicationException("Get: Reached EOF");
			}
			b = (byte)c;
			if (m_logger != null) {
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1, true);
				String fName = sf.GetMethod().Name;
				System.Reflection.ParameterInfo[] pars = sf.GetMethod().GetParameters();
				String paramType = pars.Length > 0 ? pars[0].ParameterType.ToString() : "";
				m_logger.lprintf("{0}({1}):1 byte", fName, paramType);
				byte[] logbuf = new byte[1];
				logbuf[0] = b;
				m_logger.hexdump(logbuf);
			}
		}
		/// <summary>
		///     Gets a byte array from a buffer
		/// </summary>
		/// <param name="arr">Byte array returned</param>
		/// <param name="count">Size of array, number of bytes returned</param>
		public void Get(out byte[] arr, int count) {
			if (!m_getFlag) {
				m_buffer.Seek(0, SeekOrigin.Begin);
				m_getFlag = true;
			}
			// A count of 0 makes Read return 0 and throws EOF, which is why the string getters
			// return "" before calling this.
			arr = new byte[count];
			int c = m_buffer.Read(arr, 0, count);
			if (c == 0) {
				throw new ApplicationException("Get: Reached EOFs");
			}
			// On a short read the position has already moved past the partial bytes.
			if (c < count) {
				throw new ApplicationException("Get: Didn't get requested amount of bytes");
			}
			if (m_logger != null) {
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1, true);
				String fName = sf.GetMethod().Name;
				System.Reflection.ParameterInfo[] pars = sf.GetMethod().GetParameters();
				String paramType = pars.Length > 0 ? pars[0].ParameterType.ToString() : "";
				m_logger.lprintf("{0}({1}):{2} byte", fName, paramType, arr.Length);
				m_logger.hexdump(arr);
			}
		}
	
		/// <summary>
		///     Gets an int from a buffer
		/// </summary>
		/// <param name="i">Int returned</param>
		public void Get(out int i) {
			byte[] b;
			Get(out b, 4);
			i = BitConverter.ToInt32(b, 0);
		}
	
		/// <summary>
		///     Gets a long from a buffer
		/// </summary>
		/// <param name="i">Long returned</param>
		public void Get(out long i) {
			byte[] b;
			Get(out b, 8);
			i = BitConverter.ToInt64(b, 0);
		}

		/// <summary>
		///     Gets a ushort from a buffer
		/// </summary>
		/// <param name="w">Word returned</param>
		public void Get(out ushort w) {
			byte[] b;
			Get(out b, 2);
			w = BitConverter.ToUInt16(b, 0);
		}
	
		/// <summary>
		///     Gets an u32 from a buffer
		/// </summary>
		/// <param name="w">Word returned</param>
		public void Get(out uint w) {
			byte[] b;
			Get(out b, 4);
			w = BitConverter.ToUInt32(b, 0);
		}
	
		/// <summary>
		///     Gets a float from a buffer
		/// </summary>
		/// <param name="f">Float returned</param>
		public void Get(out float f) {
			byte[] b;
			Get(out b, 4);
			f = BitConverter.ToSingle(b, 0);
		}
	
		/// <summary>
		///     Gets a double from a buffer
		/// </summary>
		/// <param name="d">Double returned</param>
		public void Get(out double d) {
			byte[] b;
			Get(out b, 8);
			d = BitConverter.ToDouble(b, 0);
		}

		/// <summary>
		///     Gets a decimal from a buffer
		/// </summary>
		/// <param name="d">Decimal returned</param>
		public void Get(out decimal d) {
			byte[] b;
			Get(out b, 16);
			int[] ints = new int[4];
			for (int i=0; i<4; ++i) {
				ints[i] = BitConverter.ToInt32(b, i*4);
			}
			d = new decimal(ints);
		}
	
		/// <summary>
		///     Gets a DateTime from a buffer
		/// </summary>
		/// <param name="d">DateTime returned</param>
		public void Get(out DateTime d) {
			byte[] b;
			Get(out b, 8);
			d = DateTime.FromOADate(BitConverter.ToDouble(b, 0));
		}
	
		/// <summary>
		///     Gets a string from a buffer. Had been packed with a
		///     4-byte byte length code
		/// </summary>
		/// <param name="s">String returned</param>
		public void Get(out string s) {
			uint len;
			Get(out len);
			// A zero length returns early because reading 0 bytes would throw.
			if (len == 0) {
				s = "";
				return;
			}
			byte[] c;
			Get(out c, (int)len);
			s = System.Text.Encoding.Default.GetString(c);
		}
	
		/// <summary>
		///     Gets a string from a buffer. Had been packed with a
		///     1-byte byte length code
		/// </summary>
		/// <param name="s">String returned</param>
		public void GetString256(out string s) {
			byte len;
			Get(out len);
			if (len == 0) {
				s = "";
				return;
			}
			byte[] c;
			Get(out c, len);
			s = System.Text.Encoding.Default.GetString(c);
		}
	
		/// <summary>
		///     Gets a string from a buffer. Had been packed with a
		///     2-byte byte length code
		/// </summary>
		/// <param name="s">String returned</param>
		public void GetString64K(out string s) {
			ushort len;
			Get(out len);
			if (len == 0) {
				s = "";
				return;
			}
			byte[] c;
			Get(out c, len);
			s = System.Text.Encoding.Default.GetString(c);
		}
	
		/// <summary>
		///     Checks if the buffer has been read throuhh
		/// </summary>
		/// <returns>true if reading is finished</returns>
		public Boolean Eof() {
			if (!m_getFlag) {
				m_buffer.Seek(0, SeekOrigin.Begin);
				m_getFlag = true;
			}
			// The first call switches the buffer to read mode, just as a Get does.
			return m_buffer.Position == m_buffer.Length;
		}
	
		private void Deinit() {
			m_buffer.Close();
		}
	
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	
		protected void Dispose(bool disposing) {
			Deinit();
		}
	
		~LegacyBuffer() {
			Dispose(false);
		}
	
	}
}
