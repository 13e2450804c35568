/*
 * Wraps one native array field and reports its element type, element size and count. It returns
 * elements by index as records, strings, 64-bit integers or doubles, and each accessor throws
 * ApplicationException once the handle is null. The constructor opens one ArrayEnumerator at once,
 * and GetEnumerator opens another on each call. Release disposes the constructor's enumerator
 * before releasing the array, and it runs from Dispose or from the finalizer.
 */
using System;
using System.Collections;

namespace Galrenor.ClientAPI
{
	public class MessageFieldArray : IDisposable, IEnumerable
	{
		private unsafe void* _handle;
		private ArrayEnumerator mEnumerator;

		internal unsafe MessageFieldArray(void* handle)
		{
			_handle = handle;
			// This must follow the _handle assignment, because ArrayEnumerator's constructor calls
			// GetCount and GetElementDataType on this array, which would throw on a null handle.
			this.mEnumerator = new ArrayEnumerator(this, NativeMethods.MessageFieldArray_GetEnumerator(_handle));
		}

		/// <summary>
		/// Releases the native array even when Dispose is never called.
		/// </summary>
		~MessageFieldArray()
		{
			Dispose(false);
		}

		unsafe public Int16 GetElementDataType()
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageFieldArray_GetElementDataType(_handle);
		}

		/// <summary>
		/// The properties only forward to the Get methods, so they share those methods' null
		/// checks.
		/// </summary>
		unsafe public short ElementDataType
		{
			get
			{
				return GetElementDataType();
			}
		}

		unsafe public Int32 GetElementDataSize()
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageFieldArray_GetElementDataSize(_handle);
		}

		unsafe public Int32 ElementDataSize
		{
			get
			{
				return GetElementDataSize();
			}
		}

		unsafe public Int32 GetCount()
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageFieldArray_GetCount(_handle);
		}

		unsafe public Int32 Count
		{
			get
			{
				return GetCount();
			}
		}

		/// <summary>
		/// Each record comes back as a new MessageData, whose native record is released only
		/// through its Dispose because MessageData has no finalizer.
		/// </summary>
		unsafe public MessageData GetRecordAt(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageData(NativeMethods.MessageFieldArray_GetRecordAt(_handle, index));
		}

		unsafe public System.String GetStringAt(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageFieldArray_GetStringAt(_handle, index);
			// The string is copied before FreeBSTR runs, as in MessageData.
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		unsafe public Int64 GetInt64At(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageFieldArray_GetInt64At(_handle, index);
		}

		unsafe public Double GetDoubleAt(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageFieldArray_GetDoubleAt(_handle, index);
		}

		/// <summary>
		/// Every call returns a new enumerator over a new native enumerator, so repeated or nested
		/// loops each have their own position.
		/// </summary>
		unsafe public virtual IEnumerator GetEnumerator()
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new ArrayEnumerator(this, NativeMethods.MessageFieldArray_GetEnumerator(_handle));
		}

		private unsafe void release_managed()
		{
			// The constructor's enumerator is disposed first; ArrayEnumerator.Dispose only clears
			// its own fields and makes no native call.
			if (this.mEnumerator != null) this.mEnumerator.Dispose();
			if (_handle != null)
			{
				NativeMethods.MessageFieldArray_Release(_handle);
				// Nulling the handle turns a repeat release into a no-op and makes later accessors
				// throw.
				_handle = null;
			}
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		unsafe protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Free managed resources
				release_managed();
			}
			else
			{
				release_managed();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
