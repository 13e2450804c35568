using System.Collections.Generic;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// A pooled byte buffer for reassembling a message from its frames.
	/// </summary>
	internal class Buffer
	{
		public byte[] Data;
		public int Pos;
		public int Command;

		public Buffer(int size)
		{
			Data = new byte[size];
		}

		/// <summary>
		/// Grows the buffer to at least size bytes, keeping its content.
		/// </summary>
		public void Resize(int size)
		{
			if (size <= Data.Length)
				return;
			var data = new byte[System.Math.Max(size, Data.Length * 2)];
			System.Array.Copy(Data, data, Pos);
			Data = data;
		}
	}

	internal class BufferPool
	{
		private readonly List<Buffer> m_free = new List<Buffer>();

		public Buffer Get(int size)
		{
			lock (m_free)
			{
				for (var i = 0; i < m_free.Count; i++)
				{
					if (m_free[i].Data.Length >= size)
					{
						var b = m_free[i];
						m_free.RemoveAt(i);
						b.Pos = 0;
						return b;
					}
				}
			}
			return new Buffer(size);
		}

		public void Release(Buffer buffer)
		{
			lock (m_free)
			{
				m_free.Add(buffer);
			}
		}

		/// <summary>
		/// Drops the free buffers.
		/// </summary>
		public void Clear()
		{
			lock (m_free)
			{
				m_free.Clear();
			}
		}
	}
}
