/*
 * Binds managed session, request, admin and message wrappers to a native client library through
 * opaque native handles. Sessions and requests enter static handle-keyed tables when constructed,
 * so code holding only a native handle can find its managed object through FromHandle.
 * EventArrived turns each native event description into a managed event, and DataDelivery decides
 * whether a request reply goes to the request or to the session. In background mode a thread polls
 * the session's event queue, and release_managed ends it before destroying the handle. The
 * enumerators read native elements forward-only and cache the latest one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Galrenor.ClientAPI
{
	public partial class ClientSession
	{
		/// <summary>
		/// Maps each live native handle to its wrapper. Every access locks the table itself; a
		/// handle missing from it gives null from FromHandle.
		/// </summary>
		private static readonly Dictionary<IntPtr, ClientSession> s_sessions = new Dictionary<IntPtr, ClientSession>();
		private Thread m_runner;

		unsafe public ClientSession()
		{
			_handle = NativeMethods.ClientSession_Construct();
			lock (s_sessions) s_sessions[(IntPtr)_handle] = this;
		}

		unsafe internal static ClientSession FromHandle(void* handle)
		{
			ClientSession s;
			lock (s_sessions) s_sessions.TryGetValue((IntPtr)handle, out s);
			return s;
		}

		/// <!-- 
		/// The list of servers the session connects to.
		/// -->
		unsafe public string Fimslist
		{
			get { return NativeMethods.TakeBSTR(NativeMethods.ClientSession_GetFimslist(_handle)); }
			set { NativeMethods.ClientSession_SetFimslist(_handle, value); }
		}

		/// <!-- 
		/// Where request replies are raised: "ClientRequest.RequestReply" raises them on the
		/// request, anything else on the session.
		/// -->
		unsafe public string DataDelivery
		{
			get { return NativeMethods.TakeBSTR(NativeMethods.ClientSession_GetDataDelivery(_handle)); }
			set
			{
				NativeMethods.ClientSession_SetDataDelivery(_handle, value);
				// Cached so EventArrived can choose the reply target without asking the native
				// side. The match is exact and case-sensitive: "ClientRequest.RequestReply" gives
				// 1, and any other value, including null, gives 0.
				m_DataDeliveryRequestReply = value == "ClientRequest.RequestReply" ? 1 : 0;
			}
		}

		/// <!-- 
		/// Events are raised on a background thread that polls the session's event queue.
		/// -->
		unsafe public void SetBackgroundMode()
		{
			m_EventQueueMode = 1;
			NativeMethods.ClientSession_SetEventQueueMode(_handle);
			// The runner gets the bare native handle, not the session object.
			SessionEventQueueRunner runner = new SessionEventQueueRunner();
			runner._handle = _handle;
			// A background thread, so a runner still polling does not keep the process alive;
			// release_managed joins it.
			m_runner = new Thread(runner.run) { IsBackground = true, Name = "ClientSession events" };
			m_runner.Start();
		}

		/// <!-- 
		/// Starts opening the session; OpenResult tells how it went. Returns an OPEN_RETURNS code.
		/// -->
		unsafe public Int32 Open(string user, string password, string application, Int32 timeout)
		{
			return NativeMethods.ClientSession_Open(_handle, user, password, application, timeout);
		}

		/// <!-- 
		/// Sends a request; returns an SR_RETURNS code.
		/// -->
		unsafe public Int32 SendRequest(ClientRequest request)
		{
			return NativeMethods.ClientSession_SendRequest(_handle, request.get_handle());
		}

		unsafe internal void EventArrived(EventDescription* e)
		{
			// Kinds not listed here are ignored. Text and Name are read as null-terminated native
			// strings and copied into new managed strings.
			switch (e->Kind)
			{
				case EventDescription.OpenResult:
					raise_OpenResult(e->Int1, new string(e->Text));
					break;
				case EventDescription.ConnectionProblem:
					raise_ConnectionProblem(e->Int1, e->Int2, e->Int3, new string(e->Text));
					break;
				case EventDescription.ServiceStatusChanged:
					raise_ServiceStatusChanged(new string(e->Name), e->Up != 0);
					break;
				case EventDescription.RequestReply:
					MessageData data = new MessageData(e->Data);
					// Request lookup happens only in request-reply mode. If the handle is not in
					// the request table, FromHandle gives null and the reply falls back to the
					// session's RequestReplyArrived.
					ClientRequest request = m_DataDeliveryRequestReply != 0 ? ClientRequest.FromHandle(e->Request) : null;
					if (request != null)
						request.RequestReplyArrived(e->Name, e->MessageType, data);
					else
						RequestReplyArrived(e->Name, e->MessageType, data);
					break;
			}
		}

		unsafe private void release_managed()
		{
			// A null handle means the session is already released, so a second call does nothing.
			if (_handle == null) return;
			if (m_runner != null)
			{
				// Only when background mode started a runner: the native event queue is released
				// first, then Join waits for the runner thread to end before the handle is
				// destroyed below.
				NativeMethods.EventQueue_ReleaseEventQueue(NativeMethods.ClientSession_GetEventQueue(_handle));
				m_runner.Join();
			}
			// The handle leaves the table before it is destructed, so FromHandle cannot return
			// this wrapper for a handle that is already destroyed.
			lock (s_sessions) s_sessions.Remove((IntPtr)_handle);
			NativeMethods.ClientSession_Destruct(_handle);
			_handle = null;
		}
	}

	public partial class ClientRequest
	{
		private static readonly Dictionary<IntPtr, ClientRequest> s_requests = new Dictionary<IntPtr, ClientRequest>();

		unsafe public ClientRequest()
		{
			_handle = NativeMethods.ClientRequest_Construct();
			lock (s_requests) s_requests[(IntPtr)_handle] = this;
		}

		unsafe internal static ClientRequest FromHandle(void* handle)
		{
			ClientRequest r;
			lock (s_requests) s_requests.TryGetValue((IntPtr)handle, out r);
			return r;
		}

		unsafe public string Name
		{
			get { return NativeMethods.TakeBSTR(NativeMethods.ClientRequest_GetName(_handle)); }
			set { NativeMethods.ClientRequest_SetName(_handle, value); }
		}

		unsafe public string Sql
		{
			get { return NativeMethods.TakeBSTR(NativeMethods.ClientRequest_GetSql(_handle)); }
			set { NativeMethods.ClientRequest_SetSql(_handle, value); }
		}

		/// <summary>
		/// Stops the request in its session and frees it.
		/// </summary>
		unsafe private void release_managed()
		{
			if (_handle == null) return;
			// Unregisters before destructing, in the same order and for the same reason as the
			// session's release.
			lock (s_requests) s_requests.Remove((IntPtr)_handle);
			NativeMethods.ClientRequest_Destruct(_handle);
			_handle = null;
		}
	}

	public partial class ClientAdminSession
	{
		unsafe public ClientAdminSession()
		{
			// No handle is kept. Every admin call goes to the native admin functions without one,
			// and release_managed simply destructs.
			NativeMethods.ClientAdminSession_Construct();
		}

		public Int32 GetNumTKSessions()
		{
			return NativeMethods.ClientAdminSession_GetNumTKSessions();
		}

		/// <!-- 
		/// The index-th open session; returns 0, or -1 past the last. The user string stays the
		/// library's.
		/// -->
		unsafe public Int32 GetTKSession(Int32 index, out Int32 sessionid, out Int32 processId, out Int32 connectionState, out string user)
		{
			// The native call writes through pointers, and a C# out parameter cannot have its
			// address taken, so locals take the values and are copied out afterwards.
			int sid = 0, pid = 0, state = 0;
			char* u = null;
			int r = NativeMethods.ClientAdminSession_GetTKSession(index, &sid, &pid, &state, &u);
			sessionid = sid;
			processId = pid;
			connectionState = state;
			// The user string is copied only on success (0). For any other code, such as -1 past
			// the last session, user is null.
			user = r == 0 ? new string(u) : null;
			return r;
		}

		unsafe public Int32 GetTKSessionAttributeDecl(Int32 sessionid, Int32 index, out short type, out Boolean isOut, out Int32 valuesize, out string name)
		{
			short t = 0;
			int o = 0, size = 0;
			char* n = null;
			int r = NativeMethods.ClientAdminSession_GetTKSessionAttributeDecl(sessionid, index, &t, &o, &size, &n);
			type = t;
			isOut = o != 0;
			valuesize = size;
			name = r == 0 ? new string(n) : null;
			return r;
		}

		private void release_managed()
		{
			NativeMethods.ClientAdminSession_Destruct();
		}
	}

	public partial class MessageField
	{
		unsafe public int GetValueAsInt()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.MessageField_GetValueAsInt(_handle);
		}
	}

	public partial class ArrayEnumerator
	{
		/// <summary>
		/// -1 means nothing has been read yet. The native enumerator only moves forward, so Current
		/// reads up to mIndex and keeps the last value.
		/// </summary>
		private Int32 mFetched = -1;
		private object mCurrent;

		/// <summary>
		/// The element at the position: a long, double, string, MessageData or null.
		/// </summary>
		unsafe virtual public object Current
		{
			get
			{
				if (this.mIndex < 0 || this.mIndex >= this.mCount) throw new InvalidOperationException("No current element");
				// For example, with mIndex 2 and mFetched -1, Next runs three times (elements 0, 1
				// and 2), leaving element 2 in mCurrent and mFetched at 2. Reading Current again
				// at the same index makes no native call.
				for (; this.mFetched < this.mIndex; this.mFetched++)
				{
					tagVARIANT v;
					uint fetched;
					NativeMethods.MessageFieldArrayEnumerator_Next(this._handle, 1, &v, &fetched);
					// A record variant needs an extra native call for its contents, which is
					// passed to VariantValue. Any other variant passes null.
					this.mCurrent = NativeMethods.VariantValue(&v, v.vt == tagVARIANT.VT_RECORD ? NativeMethods.MessageFieldArrayEnumerator_GetRecordValue(this._handle, &v) : null);
				}
				return this.mCurrent;
			}
		}
	}

	public partial class MapEnumerator
	{
		private int mFetched = -1;
		private object mCurrent;

		/// <summary>
		/// The entry at the position: a DictionaryEntry of the int key and its value.
		/// </summary>
		unsafe public virtual object Current
		{
			get
			{
				if (mIndex < 0 || mIndex >= mCount) throw new InvalidOperationException("No current element");
				for (; mFetched < mIndex; mFetched++)
				{
					// Each map entry arrives as two variants, key then value, so Next is asked for
					// 2 at a time.
					tagVARIANT* v = stackalloc tagVARIANT[2];
					uint fetched;
					NativeMethods.MessageFieldMapEnumerator_Next(_handle, 2, v, &fetched);
					// The key is taken from the first variant's lVal as an int, and the value is
					// converted like an array element.
					mCurrent = new DictionaryEntry(v[0].lVal, NativeMethods.VariantValue(&v[1], v[1].vt == tagVARIANT.VT_RECORD ? NativeMethods.MessageFieldMapEnumerator_GetRecordValue(_handle, &v[1]) : null));
				}
				return mCurrent;
			}
		}
	}
}
