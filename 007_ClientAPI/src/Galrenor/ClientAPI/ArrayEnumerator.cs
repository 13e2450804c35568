using System;
using System.Collections;

namespace Galrenor.ClientAPI
{
	/// <!-- 
	/// A class for enumerating the elements within a MessageFieldArray object.
	/// -->
	public partial class ArrayEnumerator : IDisposable, IEnumerator
	{
		private unsafe void* _handle;
		private MessageFieldArray mArray;
		private Int32 mDataType;
		private Int32 mCount;
		private Int32 mIndex;

		/// <summary>
		/// Count and element type are read once here. MoveNext compares only against this snapshot
		/// and never calls into the native library.
		/// </summary>
		internal unsafe ArrayEnumerator(MessageFieldArray arrayField, void* handle)
		{
			this._handle = handle;
			// Held so that the array, whose release frees the native enumerator, outlives the loop.
			this.mArray = arrayField;
			this.mCount = arrayField.GetCount();
			this.mIndex = -1;
			this.mDataType = arrayField.GetElementDataType();
		}

		virtual public Boolean MoveNext()
		{
			// Starting from -1, a count of 3 gives true for indexes 0, 1 and 2, then false.
			return ++this.mIndex < this.mCount;
		}

		unsafe virtual public void Reset()
		{
			NativeMethods.MessageFieldArrayEnumerator_Reset(this._handle);
			this.mIndex = -1;
			this.mFetched = -1;
		}

		private unsafe void release_managed()
		{
			this._handle = null;
			this.mCount = 0;
			this.mIndex = -1;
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
