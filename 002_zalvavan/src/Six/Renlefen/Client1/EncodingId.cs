namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Class used during encoding and decoding Renlefen messages to
	/// create correlation IDs' for messages.
	/// </summary>
	internal class EncodingId
	{
		/// <summary>
		/// Each slot marks whether that correlation id is in use. The array grows in steps of 256
		/// and never shrinks.
		/// </summary>
		private bool[] m_ids= new bool[256];

		/// <summary>
		/// Guards m_ids; the array itself is replaced when the table grows.
		/// </summary>
		private readonly object m_lock= new object();

        /// <summary>
        /// Returns the first vailable id
        /// </summary>
        /// <returns>Returns correlation id</returns>
        public int GetId()
		{
			lock(m_lock)
			{
				int index;
				for(index= 0; index < m_ids.Length; index++)
				{
					if (!m_ids[index])
					{
						m_ids[index]= true;
						return index;
					}
				}
				// All ids are taken, so the table is extended by 256 slots. The recursive call
				// then hands out the first new slot.
				bool[] tmpIds= new bool[m_ids.Length + 256];
				for(index= 0; index < m_ids.Length; index++)
				{
					tmpIds[index]= m_ids[index];
				}
				m_ids= tmpIds;
			}
			return GetId();
		}

		/// <summary>
		/// Relases a correlation
		/// </summary>
		/// <param name="id">Id to release</param>
		public void ReleaseId(int id)
		{
			lock(m_lock)
			{
				// An id outside the current table throws IndexOutOfRangeException. Releasing a
				// free id has no effect.
				m_ids[id]= false;
			}
		}

		/// <summary>
		/// Removes all ids
		/// </summary>
		public void Clear()
		{
			lock(m_lock)
			{
				// Marks every id free but keeps the current table size.
				for(int i= 0; i < m_ids.Length; i++)
				{
					m_ids[i]= false;
				}
			}
		}
	}
}
