/*
 * Wraps a native keyed map handle. Each accessor checks that the handle is set, throwing
 * ApplicationException after disposal, and passes the integer key unchanged to the native call;
 * strings come back as BSTRs that are copied and freed, records as a new MessageData per call. The
 * constructor makes one MapEnumerator that is kept only to be disposed along with the map, while
 * GetEnumerator hands out a further one on each call. On release the stored enumerator is disposed
 * before the map handle is released and cleared.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Collections;

namespace Galrenor.ClientAPI
{
	/// <summary>
	/// Wraps a native keyed map. Each enumeration gets its own enumerator.
	/// </summary>
	public class MessageFieldMap : IDisposable,IEnumerable
	{
		unsafe internal MessageFieldMap (void * handle)
		{
			this._handle = handle;
			// GetEnumerator returns a new enumerator per call, so each foreach starts at the first entry.
			this.mEnumerator = new MapEnumerator(this,NativeMethods.MessageFieldMap_GetEnumerator(handle));
		}
		
		~MessageFieldMap ()
		{
			Dispose(false);
		}
		
		unsafe public short GetElementDataType()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageFieldMap_GetElementDataType(_handle);
		}
		public short ElementDataType
		{
			get{
				return this.GetElementDataType();
			}
		}
		
		unsafe public int GetElementDataSize()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageFieldMap_GetElementDataSize(_handle);
		}
		public int ElementDataSize
		{
			get{
				return this.GetElementDataSize();
			}
		}
		
		unsafe public int GetCount()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageFieldMap_GetCount(_handle);
		}
		public int Count
		{
			get{
				return this.GetCount();
			}
		}
		
		unsafe public MessageData GetRecordAt(int key)
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return new MessageData(NativeMethods.MessageFieldMap_GetRecordAt(_handle,key));
		}
	
		unsafe public string GetStringAt(int key)
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			 IntPtr p = new IntPtr(NativeMethods.MessageFieldMap_GetStringAt(_handle,key));
            string s = Marshal.PtrToStringBSTR(p);
            Marshal.FreeBSTR(p);
            return s;
		}
	
		unsafe public long GetInt64At(int key)
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageFieldMap_GetInt64At(_handle,key);
		}
		
	
		unsafe public double GetDoubleAt(int key)
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageFieldMap_GetDoubleAt(_handle,key);
		}
		
		/// <summary>
		/// Each returned MapEnumerator holds a reference to this map, so the map stays reachable
		/// while a loop uses it.
		/// </summary>
		unsafe public virtual IEnumerator GetEnumerator()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return new MapEnumerator(this,NativeMethods.MessageFieldMap_GetEnumerator(_handle));
		}
		
		private unsafe void * _handle;

		/// <summary>
		/// Set only by the constructor and read only during release.
		/// </summary>
		private MapEnumerator mEnumerator;
		
		#region IDisposable Support
		private void InternalDispose()
		{
			InternalRelease();
		}
		
		unsafe private void InternalRelease()
		{
			// MapEnumerator.Dispose only clears its own fields, so calling it here, before the map
			// is released, makes no native call.
			if( mEnumerator!=null)
			{
				mEnumerator.Dispose();
			}
		
			if( _handle!= null)
			{	
				// Released then cleared, so later getters throw and a repeated release does
				// nothing.
				NativeMethods.MessageFieldMap_Release(_handle);
				_handle = null;
			}
		}
		
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose (bool bIsDisposing)
		{
			// Both paths end in InternalRelease.
			if (bIsDisposing)
			{
				InternalDispose();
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
