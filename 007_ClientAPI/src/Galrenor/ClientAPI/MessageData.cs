/*
 * Wraps one native message handle and reads its fields by 16-bit ID, by name or by position. A
 * field can be read as a string, double, 64-bit integer, type code or size, or as a nested array,
 * map, scalar or field object. Every accessor first checks the handle and throws
 * ApplicationException once it is null, so all reads must happen before Dispose. String results
 * arrive as native BSTRs that are copied into managed strings and freed at once. Each nested-value
 * call wraps the pointer it gets in a new managed object, and Dispose releases the message handle
 * a single time.
 */
using System;
using System.Collections;

namespace Galrenor.ClientAPI
{
	/// <summary>
	/// Being IEnumerable, a message can be walked with foreach, which uses the FieldEnumerator made
	/// in GetEnumerator.
	/// </summary>
	public class MessageData : IDisposable, IEnumerable
	{
		/// <summary>
		/// Internal rather than private so other types of the assembly can reach the native
		/// message; null marks a disposed or never-set object.
		/// </summary>
		internal unsafe void* _handle;

		/// <summary>
		/// The handle is taken as is with no null check, so a null handle makes every accessor
		/// throw at once; this object later releases it through MessageData_Release.
		/// </summary>
		internal unsafe MessageData(void* handle)
		{
			_handle = handle;
		}

		/// <summary>
		/// Gives the same result as NumFields; going through the property keeps the null check in
		/// one place.
		/// </summary>
		public Int32 GetNumFields()
		{
			return NumFields;
		}

		unsafe public Int32 NumFields
		{
			get
			{
				if (_handle == null) throw new ApplicationException("MessageData: Object is null or already disposed.");
				return NativeMethods.MessageData_GetNumFields(_handle);
			}
		}

		unsafe public Boolean HasFieldWithID(short id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			// Here the native result is returned directly as Boolean, while HasFieldWithName below
			// turns an integer into Boolean by testing for nonzero.
			return NativeMethods.MessageData_HasFieldWithID(_handle, id);
		}
		
		unsafe public Boolean HasFieldWithName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_HasFieldWithName(_handle, name) != 0;
		}

		unsafe public System.String GetFieldAsStringByID(short id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageData_GetFieldAsStringByID(_handle, id);
			// The BSTR is copied into a managed string before FreeBSTR runs, since the pointer is
			// no longer valid afterwards; freeing it here keeps each call from leaving a native
			// string behind.
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		unsafe public System.String GetFieldAsStringByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageData_GetFieldAsStringByName(_handle, name);
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		unsafe public System.String GetFieldAsStringByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageData_GetFieldAsStringByIndex(_handle, index);
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		/// <summary>
		/// Each numeric getter passes the key straight to the native side; what an unknown ID, name
		/// or out-of-range index yields is decided there, not in this class.
		/// </summary>
		unsafe public Double GetFieldAsDoubleByID(short id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsDoubleByID(_handle, id);
		}

		unsafe public Double GetFieldAsDoubleByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsDoubleByName(_handle, name);
		}

		unsafe public Double GetFieldAsDoubleByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsDoubleByIndex(_handle, index);
		}

		/// <summary>
		/// Type codes come back as raw Int16 values with no mapping on this side.
		/// </summary>
		unsafe public Int16 GetFieldTypeByIndex(int index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldTypeByIndex(_handle, index);
		}

		unsafe public Int16 GetFieldTypeByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldTypeByID(_handle, id);
		}

		unsafe public Int16 GetFieldTypeByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldTypeByName(_handle, name);
		}

		unsafe public Int64 GetFieldAsInt64ByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsInt64ByID(_handle, id);
		}

		unsafe public Int64 GetFieldAsInt64ByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsInt64ByName(_handle, name);
		}

		unsafe public Int64 GetFieldAsInt64ByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldAsInt64ByIndex(_handle, index);
		}

		/// <summary>
		/// Sizes are returned as Int32 exactly as the native side reports them.
		/// </summary>
		unsafe public Int32 GetFieldSizeByID(short id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldSizeByID(_handle, id);
		}

		unsafe public Int32 GetFieldSizeByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldSizeByName(_handle, name);
		}

		unsafe public Int32 GetFieldSizeByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldSizeByIndex(_handle, index);
		}

		/// <summary>
		/// Each call makes a new MessageFieldArray, whose constructor also opens a native
		/// enumerator; the result releases its native array when disposed or finalized.
		/// </summary>
		unsafe public MessageFieldArray GetFieldAsArrayByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldArray(NativeMethods.MessageData_GetFieldAsArrayByID(_handle, id));
		}

		unsafe public MessageFieldArray GetFieldAsArrayByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldArray(NativeMethods.MessageData_GetFieldAsArrayByName(_handle, name));
		}

		unsafe public MessageFieldArray GetFieldAsArrayByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldArray(NativeMethods.MessageData_GetFieldAsArrayByIndex(_handle, index));
		}

		/// <summary>
		/// A fresh MessageFieldMap is built per call, so two calls for the same field give two
		/// separate wrappers.
		/// </summary>
		unsafe public MessageFieldMap GetFieldAsMapByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldMap(NativeMethods.MessageData_GetFieldAsMapByID(_handle, id));
		}

		unsafe public MessageFieldMap GetFieldAsMapByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldMap(NativeMethods.MessageData_GetFieldAsMapByName(_handle, name));
		}

		unsafe public MessageFieldMap GetFieldAsMapByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageFieldMap(NativeMethods.MessageData_GetFieldAsMapByIndex(_handle, index));
		}

		/// <summary>
		/// Scalar wrappers are likewise made new on each call.
		/// </summary>
		unsafe public Scalar GetFieldAsScalarByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new Scalar(NativeMethods.MessageData_GetFieldAsScalarByID(_handle, id));
		}
		
		unsafe public Scalar GetFieldAsScalarByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new Scalar(NativeMethods.MessageData_GetFieldAsScalarByName(_handle, name));
		}
		
		unsafe public Scalar GetFieldAsScalarByIndex(Int32 index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new Scalar(NativeMethods.MessageData_GetFieldAsScalarByIndex(_handle, index));
		}

		/// <summary>
		/// Field IDs are Int16, the same type the by-ID accessors take, so an ID read here can be
		/// passed straight back to them.
		/// </summary>
		unsafe public Int16 GetFieldIDByIndex(int index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldIDByIndex(_handle, index);
		}

		unsafe public Int16 GetFieldIDByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return NativeMethods.MessageData_GetFieldIDByName(_handle, name);
		}

		/// <summary>
		/// GetField takes a position, while GetFieldByID and GetFieldByName take a key; all three
		/// wrap the returned native pointer in a new MessageField.
		/// </summary>
		unsafe public MessageField GetField(int index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageField(NativeMethods.MessageData_GetField(_handle, index));
		}

		unsafe public MessageField GetFieldByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageField(NativeMethods.MessageData_GetFieldByID(_handle, id));
		}

		unsafe public MessageField GetFieldByName(System.String name)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new MessageField(NativeMethods.MessageData_GetFieldByName(_handle, name));
		}

		/// <summary>
		/// Names use the same copy-then-free handling of the returned BSTR as the string getters.
		/// </summary>
		unsafe public System.String GetFieldNameByIndex(int index)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageData_GetFieldNameByIndex(_handle, index);
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		unsafe public System.String GetFieldNameByID(Int16 id)
		{
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			char* p = NativeMethods.MessageData_GetFieldNameByID(_handle, id);
			string s = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)p);
			System.Runtime.InteropServices.Marshal.FreeBSTR((IntPtr)p);
			return s;
		}

		/// <summary>
		/// Like MessageFieldArray, each call creates its own enumerator object.
		/// </summary>
		unsafe public virtual IEnumerator GetEnumerator()
		{
			// FieldEnumerator is given this object rather than the raw handle, so it works through
			// this instance.
			if (_handle == null) throw new ApplicationException("Object is null or already disposed.");
			return new FieldEnumerator(this);
		}

		/// <summary>
		/// The null check turns repeated calls into no-ops, and clearing the field after
		/// MessageData_Release makes later accessor calls throw instead of passing a released
		/// pointer to native code.
		/// </summary>
		private unsafe void release_managed()
		{
			if (_handle != null)
			{
				NativeMethods.MessageData_Release(_handle);
				_handle = null;
			}
		}

		/// <summary>
		/// MessageData itself declares no finalizer, so the native message is freed only when
		/// Dispose runs; both branches perform the same release.
		/// </summary>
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

		/// <summary>
		/// SuppressFinalize tells the runtime not to finalize this object once Dispose has released
		/// the handle.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
