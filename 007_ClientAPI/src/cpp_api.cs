/*
 * Declares value types that reproduce the byte sizes and layouts of native structures. Most are
 * opaque blocks whose StructLayout Size fixes the total length while a single private field only
 * fills the start; EventDescription and tagVARIANT instead place named fields at explicit offsets
 * so managed code can read an event record or a VARIANT in place.
 */
using System;

/// <summary>
/// Size = 30 makes the block 30 bytes though its Int64 field covers only the first 8, so the
/// remaining 22 are reserved but unnamed.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 30), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock30
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 34), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock34
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 39), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock39
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 53), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock53
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 84), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock84
{
	private Int64 _value;
}

/// <summary>
/// An Int32 field gives this block and the next two 4-byte alignment, where the Int64 blocks align
/// on 8.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 20), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock20
{
	private Int32 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock28
{
	private Int32 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12), System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock12
{
	private Int32 _value;
}

/// <summary>
/// The @ prefix only lets the name be written verbatim; since it is not a keyword the type is
/// simply named CArchive.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 112), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CArchive
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 56), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CCriticalSection
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CDumpContext
{
	private Int64 _value;
}

/// <summary>
/// Nested type declarations add no fields, so the table itself stays 56 bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 56), System.Runtime.CompilerServices.NativeCppClass]
internal struct WeakHandleTable
{
	private Int64 _value;
	
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 32), System.Runtime.CompilerServices.NativeCppClass]
	internal struct CAssoc
	{
		private Int64 _value;
	}
	
	/// <summary>
	/// Public inside an internal struct, so outside this assembly it is still not reachable;
	/// CLSCompliant(false) exempts it from CLS checks.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16), CLSCompliant(false), System.Runtime.CompilerServices.NativeCppClass]
	public struct @CPair
	{
		private Int64 _value;
	}
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CObject
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CPlex
{
	private Int64 _value;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16), System.Runtime.CompilerServices.NativeCppClass]
internal struct @CSyncObject
{
	private Int64 _value;
}

/// <summary>
/// One queued event of TK_NETInterfaces (88 bytes on both sides): what the library can't raise
/// itself, a C# thread reads here (see NativeMethods.ClientSession_Run). The rest of the block is the
/// library's own.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 88), System.Runtime.CompilerServices.NativeCppClass]
internal unsafe struct EventDescription
{
	/// <summary>
	/// Kind at offset 0 holds one of these four codes; no other value has a name here.
	/// </summary>
	internal const int OpenResult = 1, ConnectionProblem = 2, ServiceStatusChanged = 3, RequestReply = 4;
	[System.Runtime.InteropServices.FieldOffset(0)] internal Int32 Kind;
	[System.Runtime.InteropServices.FieldOffset(4)] internal Int32 Int1;
	[System.Runtime.InteropServices.FieldOffset(8)] internal Int32 Int2;
	[System.Runtime.InteropServices.FieldOffset(12)] internal Int32 Int3;
	[System.Runtime.InteropServices.FieldOffset(16)] internal Int16 MessageType;
	/// <summary>
	/// Bytes 20 to 23 have no field, which brings the first pointer to offset 24, a multiple of 8.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(18)] internal Int16 Up;
	/// <summary>
	/// The four pointers sit 8 bytes apart from 24 to 55, which assumes 8-byte pointers.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(24)] internal void* Request;
	[System.Runtime.InteropServices.FieldOffset(32)] internal void* Data;
	/// <summary>
	/// Name and Text point to 16-bit chars, and no field records their lengths.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(40)] internal char* Name;
	[System.Runtime.InteropServices.FieldOffset(48)] internal char* Text;
}

/// <summary>
/// A VARIANT as laid out on 64-bit: vt, three reserved words, then a 16-byte union.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 24)]
internal struct tagVARIANT
{
	/// <summary>
	/// Standard VARTYPE codes: VT_I4 is a 4-byte integer, VT_R8 a double, VT_BSTR a BSTR pointer,
	/// VT_I8 an 8-byte integer and VT_RECORD a user record.
	/// </summary>
	internal const ushort VT_EMPTY = 0, VT_NULL = 1, VT_I4 = 3, VT_R8 = 5, VT_BSTR = 8, VT_I8 = 20, VT_RECORD = 36;
	[System.Runtime.InteropServices.FieldOffset(0)] internal ushort vt;
	/// <summary>
	/// These four fields overlap at offset 8, so only the one matching vt is meaningful: with vt
	/// VT_I4 read lVal, the first 4 bytes, and with VT_I8 read llVal; writing any one overwrites
	/// the others.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(8)] internal Int64 llVal;
	[System.Runtime.InteropServices.FieldOffset(8)] internal Int32 lVal;
	[System.Runtime.InteropServices.FieldOffset(8)] internal Double dblVal;
	[System.Runtime.InteropServices.FieldOffset(8)] internal IntPtr bstrVal;
	/// <summary>
	/// Only VT_RECORD values use bytes 16 to 23, for the record's type information beside the
	/// pointer at offset 8.
	/// </summary>
	[System.Runtime.InteropServices.FieldOffset(16)] internal IntPtr pRecInfo;
}
