/*
 * Counts through the entries of a MessageFieldMap: the entry count and element data type come from
 * the map at construction, MoveNext advances a local index against that count, and Reset rewinds
 * the native enumerator as well as the index. Disposing clears the handle and counters without any
 * native call.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Collections;

namespace Galrenor.ClientAPI
{
	public partial class MapEnumerator : IDisposable,IEnumerator
	{
		private unsafe void * _handle;
		private MessageFieldMap mMap;

		private int mDataType;
		private int mCount;
		private int mIndex;
		
		unsafe internal MapEnumerator (MessageFieldMap mapField,void * handle)
		{
			this._handle = handle;
			// Held so that the map, whose release frees the native enumerator, outlives the loop.
			this.mMap = mapField;
			this.mCount = mapField.GetCount();
			this.mIndex = -1;
			this.mDataType = mapField.GetElementDataType();
		}
		
		~MapEnumerator ()
		{
			Dispose(false);
		}
		
		public virtual bool MoveNext ()
		{
			mIndex++;
			// For a map of 3 entries this returns true at 0, 1 and 2 and false from 3 on.
			return (mIndex < mCount);
		}
		
		unsafe public virtual void Reset ()
		{
			NativeMethods.MessageFieldMapEnumerator_Reset(_handle);
			mIndex = -1;
			mFetched = -1;
		}
		
		#region IDisposable Support
		private void InternalDispose()
		{
			InternalRelease();
		}
		
		unsafe private void InternalRelease()
		{
				_handle = null;
				mCount = 0;
				mIndex = -1;
		}
		
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose (bool bIsDisposing)
		{
			if (bIsDisposing)
			{
				InternalRelease();
			}
			else
			{
				InternalRelease();
			}
		}
		
		public void Dispose ()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
    }
}
