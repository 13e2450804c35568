/*
 * Declares the managed entry points into the TK_NETInterfaces native library and into kernel32's
 * pointer-encoding calls. It also adds managed helpers that turn the library's event queues and
 * values into calls on managed objects. Native objects pass through C# only as opaque void*
 * handles or plain int ids: the caller gets one from one function and hands it back to others of
 * the same family. ClientSession_Run and ClientRequest_Run block their calling thread, polling a
 * queue through RunEventQueue and handing each event to the managed session or request found from
 * the handle. TakeBSTR and VariantValue copy library-returned text and VARIANT contents into
 * managed objects, freeing any BSTR as they go.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

/// <summary>
/// A top-level class with no access modifier is internal, so these public members can be reached
/// only from within this assembly; the class has no instance fields and every member is static.
/// </summary>
class NativeMethods
{
    /// <summary>
    /// These settings repeat on every TK_NETInterfaces import except GlobalTKReport. Cdecl makes
    /// the caller pop the arguments. ExactSpelling makes the runtime look up exactly the EntryPoint
    /// name, with no A or W suffix added. CharSet.Unicode makes String parameters arrive as UTF-16.
    /// PreserveSig hands the native return value back unchanged rather than turning it into an
    /// exception. With SetLastError false, Marshal.GetLastWin32Error tells nothing about these
    /// calls. SuppressUnmanagedCodeSecurity drops the per-call unmanaged-code permission check
    /// wherever the runtime would perform one.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetNumFields", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetNumFields(void* data);

    /// <summary>
    /// The int result is handed back raw because of PreserveSig, so nothing is raised on failure
    /// and the caller must inspect the value itself.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArrayEnumerator_Reset", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldArrayEnumerator_Reset(void* enumfield);

    /// <summary>
    /// Takes the enumerator and a VARIANT it filled, and returns a raw void* handle; VariantValue
    /// expects such a handle as its record argument and uses it only when the VARIANT's vt is
    /// VT_RECORD, wrapping it in a new MessageData.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArrayEnumerator_GetRecordValue", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldArrayEnumerator_GetRecordValue(void* enumfield, tagVARIANT* rgvar);

    /// <summary>
    /// rgvar must point at room for at least celt VARIANTs, and pceltFetched must point at a
    /// writable uint for the count the callee reports; both are caller-owned memory, such as stack
    /// locals taken with &amp;. Each filled VARIANT can go to VariantValue, which frees any BSTR it
    /// holds, so each VARIANT may be passed there at most once. For example, one stack VARIANT with
    /// celt 1 reads a single element per call.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArrayEnumerator_Next", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldArrayEnumerator_Next(void* enumfield, uint celt, tagVARIANT* rgvar, uint* pceltFetched);

    /// <summary>
    /// No ClientAdminSession function takes a handle, only int ids or nothing, so they all act on
    /// state kept inside the library rather than on an object passed from C#; the void* returned by
    /// ClientAdminSession_Construct is never passed back to any of them.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetNumTKSessionAttributes", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_GetNumTKSessionAttributes(int sessionid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_UninitializeThreadAccess", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_UninitializeThreadAccess();

    /// <summary>
    /// queryid and attrid are plain ints that the marshaler passes through unchecked; queries and
    /// their attributes are referred to by int ids, the same type CreateTKSessionQuery and
    /// AddTKSessionQueryAttribute return.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_SetTKSessionQueryInt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_SetTKSessionQueryInt(int queryid, int attrid, int value);

    /// <summary>
    /// Each String is marshaled as a null-terminated UTF-16 buffer that is valid only during the
    /// call, so the native side must copy any text it keeps; a null String arrives as a null
    /// pointer. SizeParamIndex applies only to arrays, so the -1 here has no effect and the length
    /// comes from the terminator. port goes through as-is, with no range check on this side.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_SetHost", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_SetHost([In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String host, int port, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String loginid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_UpdateTKSessionQueryValues", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_UpdateTKSessionQueryValues(int queryid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_IsHostVisible", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_IsHostVisible();

    /// <summary>
    /// Each pointer parameter is written by the callee, so each must point at writable storage,
    /// typically a local whose address is taken with &amp;. user receives a pointer to native
    /// UTF-16 text; the signature fixes neither its lifetime nor who frees it, and this class never
    /// passes it to TakeBSTR.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetTKSession", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientAdminSession_GetTKSession(int index, int* sessionid, int* processId, int* connectionState, System.Char** user);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_UpdateTKSessionInfo", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_UpdateTKSessionInfo();

    /// <summary>
    /// Unlike ClientSession_Destruct and ClientRequest_Destruct, this takes no handle, in keeping
    /// with the handle-free ClientAdminSession functions.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_Destruct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_Destruct();

    /// <summary>
    /// value is marshaled like the strings of ClientAdminSession_SetHost: a UTF-16 buffer that
    /// lives only for the call, with null arriving as a null pointer.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_SetTKSessionQueryString", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_SetTKSessionQueryString(int queryid, int attrid, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String value);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetTKSessionAttributeDecl", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientAdminSession_GetTKSessionAttributeDecl(int sessionid, int index, short* type, int* @out, int* valuesize, System.Char** name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetTKSessionQueryInt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_GetTKSessionQueryInt(int queryid, int attrid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetNumTKSessions", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_GetNumTKSessions();

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_DestroyTKSessionQuery", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_DestroyTKSessionQuery(int queryid);

    /// <summary>
    /// The query is identified by the returned int rather than by a handle, so no managed object's
    /// lifetime is tied to it; ClientAdminSession_DestroyTKSessionQuery takes the same kind of int.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_CreateTKSessionQuery", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_CreateTKSessionQuery(int sessionid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_Construct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* ClientAdminSession_Construct();

    /// <summary>
    /// Returns an int, the type the Set and Get TKSessionQuery functions take as attrid; name is
    /// marshaled as described for ClientAdminSession_SetHost.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_AddTKSessionQueryAttribute", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern int ClientAdminSession_AddTKSessionQueryAttribute(int queryid, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    /// <summary>
    /// The returned char* is not converted by the marshaler; it points into native memory, and the
    /// caller must decide how to read it, since this signature fixes neither its format nor who
    /// frees it.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_GetTKSessionQueryString", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientAdminSession_GetTKSessionQueryString(int queryid, int attrid);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientAdminSession_InitializeThreadAccess", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientAdminSession_InitializeThreadAccess();

    /// <summary>
    /// ClientSession functions take, as their first argument, the void* that
    /// ClientSession_Construct returns; ClientSession_Run maps that same pointer back to its
    /// managed ClientSession through ClientSession.FromHandle.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetFimslist", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetFimslist(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String fimslist);

    /// <summary>
    /// RunEventQueue keeps reading a queue until EventQueue_HasEvents returns a negative count, so
    /// the queue handle must stay usable for as long as that loop runs.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EventQueue_ReleaseEventQueue", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void EventQueue_ReleaseEventQueue(void* eventQueue);

    /// <summary>
    /// ClientRequest functions take the void* from ClientRequest_Construct, and ClientRequest_Run
    /// maps it back through ClientRequest.FromHandle; name arrives as a UTF-16 buffer valid only
    /// during the call.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_SetName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_SetName(void* request, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    /// <summary>
    /// Its int result drives RunEventQueue. A negative value ends the loop, zero makes it sleep and
    /// ask again, and a positive value makes it take exactly one event with
    /// EventQueue_AccessNextEvent before asking again.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EventQueue_HasEvents", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int EventQueue_HasEvents(void* eventQueue);

    /// <summary>
    /// seconds is passed as a raw int with no unit conversion or range check on this side, so zero
    /// or negative values reach the library unchanged; the other int setters named for seconds
    /// behave the same way.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetStartupResponseTimeout", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetStartupResponseTimeout(void* session, int seconds);

    /// <summary>
    /// A raw char* result, with the same reading and ownership caveats as
    /// ClientAdminSession_GetTKSessionQueryString.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetFimslist", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetFimslist(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetFailedHostRetry", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetFailedHostRetry(void* session, int seconds);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_SetServer", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_SetServer(void* request, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String server);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetReopenPreferredHost", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetReopenPreferredHost(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetFailedHostRetry", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetFailedHostRetry(void* session);

    /// <summary>
    /// Takes the pointer that EventQueue_AccessNextEvent returned. RunEventQueue calls it in a
    /// finally block, so the entry is cleared even when the handler throws, and it never touches
    /// that pointer again afterwards.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EventQueue_ClearEvent", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void EventQueue_ClearEvent(EventDescription* entry);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_SetSql", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_SetSql(void* request, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String sql);

    /// <summary>
    /// Each request has an event queue of its own, reached through this call; ClientRequest_Run
    /// polls it separately from the session queue returned by ClientSession_GetEventQueue.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_GetEventQueue", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* ClientRequest_GetEventQueue(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_Destruct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_Destruct(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetDataDelivery", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetDataDelivery(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetRandomHostSelection", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetRandomHostSelection(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_GetName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientRequest_GetName(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetRandomHostSelection", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetRandomHostSelection(void* session, int on);

    /// <summary>
    /// Returns a pointer into native memory, not a managed copy. RunEventQueue calls it only after
    /// EventQueue_HasEvents returned a positive count, and hands the pointer to
    /// EventQueue_ClearEvent once the handler is done, so its fields are read only between those
    /// two calls.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EventQueue_AccessNextEvent", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe EventDescription* EventQueue_AccessNextEvent(void* eventQueue);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetDataDelivery", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetDataDelivery(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String dataDelivery);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_GetSql", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientRequest_GetSql(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetReconnectIntervall", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetReconnectIntervall(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_GetServer", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientRequest_GetServer(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_Construct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* ClientRequest_Construct();

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_SetEventQueueMode", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_SetEventQueueMode(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetStartupResponseTimeout", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetStartupResponseTimeout(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetConnectionTimeout", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetConnectionTimeout(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetReopenPreferredHost", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetReopenPreferredHost(void* session, int seconds);

    /// <summary>
    /// qos is a 16-bit short, and ClientRequest_GetQos returns the same width, so values outside
    /// -32768 to 32767 cannot be expressed here.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_SetQos", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientRequest_SetQos(void* request, short qos);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientRequest_GetQos", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short ClientRequest_GetQos(void* request);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetConnectionTimeout", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetConnectionTimeout(void* session, int seconds);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetReconnectIntervall", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetReconnectIntervall(void* session, int seconds);

    /// <summary>
    /// These state queries return int rather than bool, so the caller must compare the raw value;
    /// MessageData_HasFieldWithID is the only import here whose result is marshaled as bool.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsConnected", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsConnected(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_StopRequest", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_StopRequest(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsLoggedIn", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsLoggedIn(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_Close", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_Close(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsServiceUp", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsServiceUp(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String service);

    /// <summary>
    /// This is the session's queue; ClientSession_Run polls it on the calling thread until
    /// EventQueue_HasEvents turns negative.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetEventQueue", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* ClientSession_GetEventQueue(void* session);

    /// <summary>
    /// The three strings are marshaled as for ClientAdminSession_SetHost, and timeout is a plain
    /// int; the int result comes back raw, so a failed open raises no exception in C#.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_Open", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_Open(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String user, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String password, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String application, int timeout);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsOpen", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsOpen(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsUserValid", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsUserValid(void* session);

    /// <summary>
    /// Returns an int rather than a void*, the same type as the sessionid taken by
    /// ClientAdminSession_GetNumTKSessionAttributes and ClientAdminSession_CreateTKSessionQuery.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetAdminHandle", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetAdminHandle(void* session);

    /// <summary>
    /// option is the lookup key, marshaled as for ClientAdminSession_SetHost; the char* result is
    /// raw native memory, like that of ClientAdminSession_GetTKSessionQueryString.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetOption", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetOption(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String option);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetProductVersion", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetProductVersion(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetVersion", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetVersion(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_Destruct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_Destruct(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_Construct", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* ClientSession_Construct();

    /// <summary>
    /// option and value are both marshaled as UTF-16 buffers that live only for the call, and the
    /// int status comes back unchanged.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetOption", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_SetOption(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String option, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String value);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_InitializeThreadAccess", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientSession_InitializeThreadAccess();

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_UninitializeThreadAccess", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void ClientSession_UninitializeThreadAccess();

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SetEventQueueMode", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void ClientSession_SetEventQueueMode(void* session);

    /// <summary>
    /// onlyUp is an int rather than a bool, so the marshaler passes through whatever int the caller
    /// gives.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetServiceList", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetServiceList(void* session, int onlyUp);

    /// <summary>
    /// Takes two handles at once, a session and a request, each passed as the raw void* its
    /// Construct call returned.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_SendRequest", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_SendRequest(void* session, void* request);

    /// <summary>
    /// The request is looked up by a name marshaled as for ClientAdminSession_SetHost;
    /// GetRequestHost, IsInterruptedReq and GetRequestState below take the same name argument.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetRequestSQL", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetRequestSQL(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetRequestHost", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* ClientSession_GetRequestHost(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_IsInterruptedReq", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_IsInterruptedReq(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetRequestCount", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetRequestCount(void* session);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ClientSession_GetRequestState", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int ClientSession_GetRequestState(void* session, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    /// <summary>
    /// MessageData fields can be addressed three ways: by int index, by short id or by String name.
    /// GetFieldIDByName and GetFieldIDByIndex return short ids of the type the ByID functions take.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetField", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetField(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMapEnumerator_Reset", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldMapEnumerator_Reset(void* enumfield);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMapEnumerator_Next", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldMapEnumerator_Next(void* enumfield, uint celt, tagVARIANT* rgvar, uint* pceltFetched);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMapEnumerator_GetRecordValue", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldMapEnumerator_GetRecordValue(void* enumfield, tagVARIANT* rgvar);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldNameByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageData_GetFieldNameByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsMapByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsMapByIndex(void* data, int index);

    /// <summary>
    /// Returns the short id for a name, the type the ByID functions take, so a name can be turned
    /// into an id once and that id used for later lookups.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldIDByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageData_GetFieldIDByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsStringByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageData_GetFieldAsStringByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsMapByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsMapByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_HasFieldWithName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_HasFieldWithName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    /// <summary>
    /// Double, int and Int64 results come back directly as values; nothing in these signatures
    /// reports a failed lookup separately from the value itself.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsDoubleByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageData_GetFieldAsDoubleByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldSizeByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldSizeByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsArrayByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsArrayByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsArrayByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsArrayByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsIntByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldAsIntByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsStringByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageData_GetFieldAsStringByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsDoubleByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageData_GetFieldAsDoubleByID(void* data, short id);

    /// <summary>
    /// Returns a C# bool, which default marshaling reads as a 4-byte Win32 BOOL where nonzero means
    /// true; MessageData_HasFieldWithName and the Is functions return plain ints instead.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_HasFieldWithID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe bool MessageData_HasFieldWithID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldSizeByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldSizeByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldTypeByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageData_GetFieldTypeByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsInt64ByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageData_GetFieldAsInt64ByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldSizeByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldSizeByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldByID(void* data, short id);

    /// <summary>
    /// Returns a void* of the kind the Scalar_ functions take; the same family offers ByIndex and
    /// ByName forms.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsScalarByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsScalarByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsDoubleByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageData_GetFieldAsDoubleByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_Release", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void MessageData_Release(void* data);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsIntByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldAsIntByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldTypeByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageData_GetFieldTypeByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsScalarByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsScalarByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsArrayByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsArrayByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldNameByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageData_GetFieldNameByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsMapByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsMapByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsIntByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageData_GetFieldAsIntByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsScalarByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageData_GetFieldAsScalarByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsInt64ByName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageData_GetFieldAsInt64ByName(void* data, [In] [MarshalAs(UnmanagedType.LPWStr, SizeParamIndex=-1)] String name);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldTypeByID", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageData_GetFieldTypeByID(void* data, short id);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldIDByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageData_GetFieldIDByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsStringByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageData_GetFieldAsStringByIndex(void* data, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageData_GetFieldAsInt64ByIndex", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageData_GetFieldAsInt64ByIndex(void* data, int index);

    /// <summary>
    /// MessageField functions take the void* that a field accessor such as MessageData_GetField
    /// returns. The value getters differ only in result: a raw int, long or double, a char*, or a
    /// further void* for scalars, maps, arrays and records.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsScalar", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageField_GetValueAsScalar(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsInt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageField_GetValueAsInt(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsString", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageField_GetValueAsString(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsDouble", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageField_GetValueAsDouble(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsMap", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageField_GetValueAsMap(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetName", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageField_GetName(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_Release", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void MessageField_Release(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsRecord", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageField_GetValueAsRecord(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueSize", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageField_GetValueSize(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsInt64", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageField_GetValueAsInt64(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetDataType", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageField_GetDataType(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetValueAsArray", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageField_GetValueAsArray(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageField_GetId", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageField_GetId(void* field);

    /// <summary>
    /// Array elements are read by int index; MessageFieldArray_GetCount gives an int count, and
    /// GetElementDataType returns a short, the same width as MessageField_GetDataType.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetDoubleAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageFieldArray_GetDoubleAt(void* field, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetStringAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageFieldArray_GetStringAt(void* field, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetCount", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldArray_GetCount(void* field);

    /// <summary>
    /// Returns a void* enumerator handle of the kind the MessageFieldArrayEnumerator functions
    /// take, an alternative to reading elements one by one with the GetXAt functions.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetEnumerator", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldArray_GetEnumerator(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetIntAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldArray_GetIntAt(void* field, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetElementDataType", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageFieldArray_GetElementDataType(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetInt64At", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageFieldArray_GetInt64At(void* field, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetRecordAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldArray_GetRecordAt(void* field, int index);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_GetElementDataSize", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldArray_GetElementDataSize(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldArray_Release", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void MessageFieldArray_Release(void* field);

    /// <summary>
    /// Unlike the array getters, the map getters take an int key rather than an index.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetDoubleAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe double MessageFieldMap_GetDoubleAt(void* field, int key);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_Release", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void MessageFieldMap_Release(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetInt64At", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long MessageFieldMap_GetInt64At(void* field, int key);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetCount", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldMap_GetCount(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetRecordAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldMap_GetRecordAt(void* field, int key);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetStringAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe System.Char* MessageFieldMap_GetStringAt(void* field, int key);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetElementDataSize", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldMap_GetElementDataSize(void* field);

    /// <summary>
    /// Returns a void* of the kind the MessageFieldMapEnumerator functions take; their Next fills
    /// VARIANTs in the same shape as the array enumerator's, so those VARIANTs can also go to
    /// VariantValue.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetEnumerator", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void* MessageFieldMap_GetEnumerator(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetIntAt", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe int MessageFieldMap_GetIntAt(void* field, int key);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MessageFieldMap_GetElementDataType", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe short MessageFieldMap_GetElementDataType(void* field);

    /// <summary>
    /// Scalar_GetNumerator and Scalar_GetDenominator both return 64-bit longs; any combining of the
    /// two is left to the caller.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Scalar_GetDenominator", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long Scalar_GetDenominator(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Scalar_GetNumerator", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe long Scalar_GetNumerator(void* field);

    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Scalar_Release", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity()]
    public static extern unsafe void Scalar_Release(void* field);

    /// <summary>
    /// Unlike the imports above, this uses CharSet.Ansi and carries no
    /// SuppressUnmanagedCodeSecurity. category and message are raw sbyte pointers, so no String
    /// marshaling happens: the caller must supply null-terminated 8-bit text that stays valid for
    /// the call. bImmediate is an int, not a bool.
    /// </summary>
    [DllImport("TK_NETInterfaces", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, EntryPoint = "GlobalTKReport", PreserveSig = true, CharSet = CharSet.Ansi, SetLastError = false)]
    public static extern unsafe void GlobalTKReport(int severity, System.SByte *category, System.SByte *message, int bImmediate);

    /// <summary>
    /// Kernel32's DecodePointer reverses EncodePointer's per-process encoding of a pointer value.
    /// The ReliabilityContract declares that it does not corrupt state and always succeeds, which
    /// allows it to be called inside a constrained execution region.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical()]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Kernel32's EncodePointer; a value encoded here must go back through DecodePointer in the
    /// same process before it can be used as a pointer again.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity()]
    [SecurityCritical()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    internal static unsafe void SerializeObject(CObject* p, CArchive* ar) {}

    internal static unsafe void ReleaseObject(CObject* p) {}

    internal static unsafe void DumpObject(CObject* p, CDumpContext* dc) {}

    internal static unsafe int TryLockObject(CSyncObject* p, int timeout, int* result) {
        return 1;
    }

    internal static unsafe void delete(void* pointer, void* place) {}

    internal static unsafe void ResetObject(CObject* p) {}

    /// <summary>
    /// The library can't call into C#: the session's event queue is polled here, on the runner's
    /// thread, and each event raised on the session, until the queue is released.
    /// </summary>
    internal static unsafe void ClientSession_Run(void* session)
    {
        // FromHandle maps the native session pointer to its managed ClientSession once, before
        // polling starts, so the lambda below captures that object rather than looking it up on
        // every event.
        Galrenor.ClientAPI.ClientSession s = Galrenor.ClientAPI.ClientSession.FromHandle(session);
        // Blocks the calling thread until the queue reports a negative count. Each event reaches
        // EventArrived synchronously on this thread, so a slow handler delays every later event.
        RunEventQueue(ClientSession_GetEventQueue(session), e => s.EventArrived(e));
    }

    /// <summary>
    /// Polls the request's own event queue and raises its replies on the request.
    /// </summary>
    internal static unsafe void ClientRequest_Run(void* request)
    {
        // The managed request is resolved once from its native pointer, and every reply on this
        // queue goes to that same object.
        Galrenor.ClientAPI.ClientRequest r = Galrenor.ClientAPI.ClientRequest.FromHandle(request);
        // A new MessageData wraps e->Data for each reply. RunEventQueue clears e as soon as
        // RequestReplyArrived returns, so the handler must not keep e itself.
        RunEventQueue(ClientRequest_GetEventQueue(request), e => r.RequestReplyArrived(e->Name, e->MessageType, new Galrenor.ClientAPI.MessageData(e->Data)));
    }

    /// <summary>
    /// Inside NativeMethods this nested delegate hides System.EventHandler; because it takes a raw
    /// EventDescription pointer, it and any lambda converted to it need an unsafe context.
    /// </summary>
    internal unsafe delegate void EventHandler(EventDescription* e);

    /// <summary>
    /// Takes one event per pass and asks the queue again, instead of draining the count it was
    /// given. If the handler throws, the event is still cleared and the exception leaves this
    /// method, which ends the polling.
    /// </summary>
    private static unsafe void RunEventQueue(void* queue, EventHandler handler)
    {
        int n;
        // n is the queue's count from EventQueue_HasEvents; only a negative value ends the loop,
        // so an empty queue keeps it running.
        while ((n = EventQueue_HasEvents(queue)) >= 0)
        {
            if (n == 0)
            {
                // Sleep(5) waits at least 5 ms, often longer depending on the system timer, so
                // idle polling stays below about 200 checks a second, at the cost of that much
                // delay before a new event is noticed.
                System.Threading.Thread.Sleep(5);
                continue;
            }
            // Reached only when n is positive, so AccessNextEvent is never called here on an empty
            // queue.
            EventDescription* e = EventQueue_AccessNextEvent(queue);
            try
            {
                handler(e);
            }
            finally
            {
                // Placed in finally so the event is cleared whether the handler returns or throws;
                // without it, a throwing handler would leave the event uncleared as the exception
                // propagated.
                EventQueue_ClearEvent(e);
            }
        }
    }

    /// <summary>
    /// Copies a BSTR the library returned and frees it.
    /// </summary>
    internal static unsafe string TakeBSTR(char* p)
    {
        // The string is copied using the BSTR's length prefix, so embedded null characters are
        // kept; the copy must happen before FreeBSTR, after which p no longer points at valid
        // memory.
        string s = Marshal.PtrToStringBSTR((IntPtr)p);
        // After this the caller's p is dangling; passing the same pointer to TakeBSTR a second
        // time would free it twice.
        Marshal.FreeBSTR((IntPtr)p);
        return s;
    }

    /// <summary>
    /// The value of a VARIANT an enumerator's Next filled (a BSTR in it is freed); record is the
    /// handle the enumerator gave for a VT_RECORD.
    /// </summary>
    internal static unsafe object VariantValue(tagVARIANT* v, void* record)
    {
        // vt selects which overlapping union member holds the value; reading any other member
        // would reinterpret the same bytes, so each case reads only the member its type names.
        switch (v->vt)
        {
            // The numeric cases return boxed values: VT_I8 gives a long, VT_I4 an int and VT_R8 a
            // double. A VARIANT with vt VT_I4 and lVal 42 therefore yields an object that unboxes
            // only as int.
            case tagVARIANT.VT_I8: return v->llVal;
            case tagVARIANT.VT_I4: return v->lVal;
            case tagVARIANT.VT_R8: return v->dblVal;
            // Frees the BSTR through TakeBSTR and leaves bstrVal dangling, so the VARIANT must not
            // be read again or given to VariantClear, which would free it a second time.
            case tagVARIANT.VT_BSTR: return TakeBSTR((char*)v->bstrVal);
            // record is used only in this case and ignored in all others; each call builds a new
            // MessageData around it.
            case tagVARIANT.VT_RECORD: return new Galrenor.ClientAPI.MessageData(record);
            // Any other vt, including VT_EMPTY, yields null and frees nothing, so a null result
            // does not tell an empty VARIANT from an unhandled type.
            default: return null;
        }
    }
}
