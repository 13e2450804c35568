/*
 * Walks the fields of one MessageData by position: the constructor reads the field count once,
 * MoveNext advances an index that starts at -1, and Current asks the native library for the field
 * at that index on every read. Dispose forgets the MessageData and zeroes the count, after which
 * MoveNext returns false and Current throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Galrenor.ClientAPI
{
	public class FieldEnumerator : IDisposable,IEnumerator 
	{
		private MessageData mMessageData;
		private int mCount;
		private int mIndex;
	
		internal FieldEnumerator (MessageData messageData)
		{
			this.mMessageData = messageData;
			mCount = messageData.GetNumFields();
			mIndex = -1;
		}
		
		~FieldEnumerator ()
		{
			Dispose(false);
		}
		
		unsafe public virtual object Current
		{
			get
			{
				int index = mIndex;
				if ((index >= 0) && (index < mCount))
				{
					// Each read builds a new MessageField over a new native handle, which that
					// wrapper releases when it is disposed or finalized.
					return new MessageField(NativeMethods.MessageData_GetField(mMessageData._handle, index));
				}
				else
				{
				// Checked before the index because disposal also resets the index to -1, so the
				// disposed message wins over the MoveNext one.
				if (mMessageData == null)
					{
				throw new InvalidOperationException("This iterator was 'Dispose'd already");
					}
					else if (index < 0)
					{
				throw new InvalidOperationException("Before the first field, you must call 'MoveNext' first");
					}
					else
					{
				throw new InvalidOperationException("Past the last field");
					}
				}
			}
		}
		
		public virtual bool MoveNext ()
		{
			mIndex++;
			return (mIndex < mCount);
		}
		
		public virtual void Reset ()
		{
			mIndex = -1;
		}
		
		#region IDisposable Support
		private void InternalDispose()
		{
			InternalRelease();
		}
		
		private void InternalRelease()
		{
			mMessageData = null;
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
