/*
 * Wraps one native message field handle. Every getter first checks that the handle is still set,
 * throwing ApplicationException once the field is disposed, then forwards to the matching native
 * call; each property simply calls its getter again. String getters copy a native BSTR into a
 * managed string and free it, while record, array, map and scalar getters return a new wrapper
 * over a new native handle on each call. Disposal and finalization release the handle once and
 * then clear it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;

namespace Galrenor.ClientAPI
{
	public partial class MessageField :IDisposable
	{
		/// <summary>
		/// The wrapper owns this handle and hands it to MessageField_Release on Dispose or
		/// finalization.
		/// </summary>
		unsafe internal MessageField (void * handle)
		{
			this._handle = handle;
		}
		
		~MessageField ()
		{
			Dispose(false);
		}
		
		unsafe public short GetId()
		{
			// InternalRelease sets the handle to null, so this test is what turns a use after
			// Dispose into an exception rather than a native call.
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetId(_handle);
		}
		public short Id
		{
			get{
				return this.GetId();
			}
		}
	
		unsafe public string GetName ()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			IntPtr p = new IntPtr(NativeMethods.MessageField_GetName(_handle));
            // s is a managed copy, so the BSTR can be freed right after.
            string s = Marshal.PtrToStringBSTR(p);
            Marshal.FreeBSTR(p);
            return s;
		}
		public string Name
		{
			get{
				return this.GetName();
			}
		}
		
		unsafe public short GetDataType()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetDataType(_handle);
		}
		public short DataType
		{
			get{
				return this.GetDataType();
			}
		}
		
		unsafe public string GetValueAsString()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			IntPtr p = new IntPtr(NativeMethods.MessageField_GetValueAsString(_handle));
            string s = Marshal.PtrToStringBSTR(p);
            Marshal.FreeBSTR(p);
            return s;
		}
		public string ValueAsString
		{
			get{
				return this.GetValueAsString();
			}
		}
		public int ValueAsInt
		{
			get{
				return this.GetValueAsInt();
			}
		}
		
		unsafe public double GetValueAsDouble()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetValueAsDouble(_handle);
		}
		public double ValueAsDouble
		{
			get{
				return this.GetValueAsDouble();
			}
		}
		
		unsafe public MessageData GetValueAsRecord()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			// Reading ValueAsRecord twice gives two MessageData objects over two native handles.
			return new MessageData(NativeMethods.MessageField_GetValueAsRecord(_handle));
		}
		public MessageData ValueAsRecord
		{
			get{
				return this.GetValueAsRecord();
			}
		}
	
		unsafe public MessageFieldArray GetValueAsArray()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return new MessageFieldArray(NativeMethods.MessageField_GetValueAsArray(_handle));
		}
		public MessageFieldArray ValueAsArray
		{
			get{
				return this.GetValueAsArray();
			}
		}
	
		unsafe public MessageFieldMap GetValueAsMap()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			// The MessageFieldMap constructor also obtains a native enumerator, so each call
			// creates two native objects.
			return new MessageFieldMap(NativeMethods.MessageField_GetValueAsMap(_handle));
		}
		public MessageFieldMap ValueAsMap
		{
			get{
				return this.GetValueAsMap();
			}
		}
		
		unsafe public Scalar GetValueAsScalar()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}	
			// The Scalar releases this handle through Scalar_Release when disposed or finalized.
			return new Scalar(NativeMethods.MessageField_GetValueAsScalar(_handle));
		}
		public Scalar ValueAsScalar
		{
			get{
				return this.GetValueAsScalar();
			}
		}
		
		unsafe public int GetValueSize()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetValueSize(_handle);
		}
		public int ValueSize
		{
			get{
				return this.GetValueSize();
			}
		}
		
		unsafe public long GetValueAsInt64()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetValueAsInt64(_handle);
		}
		public long ValueAsInt64
		{
			get{
				return this.GetValueAsInt64();
			}
		}
		private unsafe void * _handle;
	
		#region IDisposable Support
		private void InternalDispose()
		{
			InternalRelease();
		}
		
		unsafe private void InternalRelease()
		{
			// Clearing the handle after release makes a second Dispose, or a finalizer after an
			// explicit Dispose, do nothing.
			if( _handle!= null)
			{	
				NativeMethods.MessageField_Release(_handle);
				_handle = null;
			}
		}
		
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose (bool bIsDisposing)
		{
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
			// Skips the finalizer, whose release would find the handle already null.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
