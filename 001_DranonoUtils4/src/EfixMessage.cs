using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Dranono.Utils4
{
	class EfixMessage : List<EfixField>
	{
		public int MessageType;
		
		internal EfixMessage(int type)
		{
			MessageType = type;
		}

		internal EfixMessage(BufferedStream strm, int length)
		{
			if (length < 0)
				throw new ArgumentOutOfRangeException("length");
			
			int nFieldType;
			int nByteCount = 0;
			// The chunk holds at most 4096 bytes; a length of 0 skips the loop and yields a
			// message with no fields.
			byte[] chunk = new byte[Math.Min(length, 4096)];
			MemoryStream readBuffer = new MemoryStream();
			
			while (nByteCount < length)
			{
				// Read may return fewer bytes than asked, so the loop gathers chunks until exactly
				// length bytes arrive; a zero return means the stream ended early.
				int nRead = strm.Read(chunk, 0, Math.Min(chunk.Length, length - nByteCount));
				if (nRead <= 0)
					throw new EndOfStreamException();
				readBuffer.Write(chunk, 0, nRead);
				nByteCount += nRead;
			}
			
			// GetBuffer can be larger than the written data, so the stream Length bounds the
			// decode.
			string body = Encoding.UTF8.GetString(readBuffer.GetBuffer(), 0, (int)readBuffer.Length);
			string[] fields = body.Split("\u0001".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			foreach (string field in fields)
			{
				string[] kvp = field.Split("=".ToCharArray(), 2);
				if (kvp.Length < 2)
					throw new FormatException("field without '=' separator");
				nFieldType = int.Parse(kvp[0]);
				
				// Tag 65521 carries the message type and is not kept as a field.
				if (nFieldType == 65521)
				{
					MessageType = int.Parse(kvp[1]);
				}
				else
				{
					Add(new EfixField(nFieldType, kvp[1]));
				}
			}
			return;
		}

		public void add(int type, string value)
		{
			Add(new EfixField(type, value));
		}

		new public string ToString()
		{
			StringBuilder sb = new StringBuilder();
			
			// message type first
			EfixField.serialize(sb, 65521, MessageType.ToString());
			
			// then fields
			foreach (EfixField field in this)
			{
				field.serialize(sb);
			}
			
			// The prefix 65520 gives the body length in UTF-8 bytes, as the reading constructor counts.
			return "65520=" + Encoding.UTF8.GetByteCount(sb.ToString()).ToString() + "\u0001" + sb.ToString();
		}

		public void send(BinaryWriter bw)
		{
			bw.Write(this.ToString().ToCharArray());
		}
	}
}
