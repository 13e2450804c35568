using System;

namespace Galrenor.ClientAPI
{
	/// <!-- 
	/// This is the main entry point for the backend connection and a single TUSS session.
	/// -->
	public partial class ClientSession : IDisposable
	{
		private unsafe void* _handle;
		private unsafe CCriticalSection* _lock;
		private Int32 m_EventQueueMode;
		private Int32 m_DataDeliveryRequestReply;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <!-- 
		/// Initialize a thread with respect to COM use. Must be called before any
		/// object and API call, and for each thread using any object or call of the API.
		/// -->
		unsafe public static void InitializeThreadAccess()
		{
			// The setting applies only to the calling thread, so each thread needs its own call.
			NativeMethods.ClientSession_InitializeThreadAccess();
		}

		/// <!-- 
		/// Uninitialize a thread.
		/// -->
		unsafe public static void UninitializeThreadAccess()
		{
			NativeMethods.ClientSession_UninitializeThreadAccess();
		}

		/// <summary>
		/// Thread access is uninitialized for the thread calling Dispose. Dispose should therefore
		/// run on a thread that initialized access and makes no further API calls.
		/// </summary>
		private void release_session()
		{
			NativeMethods.ClientSession_UninitializeThreadAccess();
			release_managed();
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		unsafe protected virtual void Dispose(bool disposing)
		{
			// Only explicit disposal touches thread access. Dispose(false) releases without
			// uninitializing it.
			if (disposing)
			{
				// Free managed resources
				release_session();
			}
			else
			{
				release_managed();
			}
		}

		/// <!-- 
		/// Name of attribute containing information about the value of the last exception 
		/// thrown during an API call. Constant: Is 'ExceptionIntegerOverFlow'.
		/// -->
		public static string SESSION_OPTION_ExceptionIntegerOverFlow = "ExceptionIntegerOverFlow";

		/// <summary>
		/// Each option-name value equals the field name after the SESSION_OPTION_ prefix. The
		/// fields are static and not readonly, so an assignment changes the name for every session
		/// in the process.
		/// </summary>
		public static string SESSION_OPTION_MaxActiveRequests = "MaxActiveRequests";

		/// <!-- 
		/// Name of attribute containing information about the maximum send rate
		/// for trigger requests. Constant: Is 'MaxTriggerSendRate'.
		/// -->
		public static string SESSION_OPTION_MaxTriggerSendRate = "MaxTriggerSendRate";

		/// <!-- 
		/// Name of attribute containing information about the maximum send rate
		/// for select requests. Constant: Is 'MaxSelectSendRate'.
		/// -->
		public static string SESSION_OPTION_MaxSelectSendRate = "MaxSelectSendRate";

		/// <summary>
		/// Option name passed as is; the same prefix rule applies.
		/// </summary>
		public static string SESSION_OPTION_MaxOpenRequests = "MaxOpenRequests";

		public static string SESSION_OPTION_SwitchBackAllowed = "SwitchBackAllowed";

		/// <!-- 
		/// Name of attribute containing information about whether the dataclusters
		/// are enabled or disabled (with boolean value). Constant: Is 'DataclusterEnabled' (read only).
		/// -->
		public static string SESSION_OPTION_DataclusterEnabled = "DataclusterEnabled";

		/// <!-- 
		/// Name of attribute containing information about the value of the 
		/// 'RPCSDisabled' flag. Constant: Is 'LimitRPCSDisabled' (read only).
		/// -->
		public static string SESSION_OPTION_LimitRPCSDisabled = "LimitRPCSDisabled";

		/// <!-- 
		/// Name of attribute containing information about the value of the
		/// queue size warning level option. Constant: Is 'QueueSizeWarningLevel'.
		/// -->
		public static string SESSION_OPTION_QueueSizeWarningLevel = "QueueSizeWarningLevel";

		/// <!-- 
		/// Name of attribute containing information about the value of the
		/// queue size error level option. Constant: Is 'QueueSizeErrorLevel'.
		/// -->
		public static string SESSION_OPTION_QueueSizeErrorLevel = "QueueSizeErrorLevel";

		/// <!-- 
		/// Name of attribute containing information about the port where the API
		/// connects for administration requests. This attribute is set by the API. 
		/// Constant: Is 'AdminPort' (read only).
		/// -->
		public static string SESSION_OPTION_AdminPort = "AdminPort";

		/// <!-- 
		/// Name of attribute containing information about the subscription mechanism
		/// that used by the communication unit. Constant: Is 'UseNewCommunicationPorts' (read only).
		/// -->
		public static string SESSION_OPTION_UseNewCommunicationPorts = "UseNewCommunicationPorts";

		/// <!-- 
		/// Name of attribute containing information about the number of subscription
		/// (i. e. update) sockets that can be opened at the same time (i. e. socket limit).
		/// Constant: Is 'NumberUpdateSocket' (read only).
		/// -->
		public static string SESSION_OPTION_NumberUpdateSocket = "NumberUpdateSocket";

		/// <!-- 
		/// Name of attribute containing information about the port selected from the list
		/// available on the backend for update requests.
		/// Constant: Is 'UpdatePort' (read only).
		/// -->
		public static string SESSION_OPTION_UpdatePort = "UpdatePort";

		/// <!-- 
		/// Name of attribute containing information about the port selected from the list
		/// available on the backend for system requests requests.
		/// Constant: Is 'SysPort' (read only).
		/// -->
		public static string SESSION_OPTION_SysPort = "SysPort";

		/// <!-- 
		/// Name of attribute containing information about the port selected from the list
		/// available on the backend for request/reply requests.
		/// Constant: Is 'RequestReplyPort' (read only).
		/// -->
		public static string SESSION_OPTION_RequestReplyPort = "RequestReplyPort";

		/// <!-- 
		/// Name of attribute containing information about if the API should throw an exception
		/// if an Integer overflow occurs. 
		/// Constant: Is 'ThrowIntegerOverflowException'.
		/// -->
		public static string SESSION_OPTION_ThrowIntegerOverflowException = "ThrowIntegerOverflowException";

		/// <!-- 
		/// Name of attribute containing information about how the parameters should be coded
		/// if TIN compression is used. Values may be 'None', 'UTF8' or 'ByteCompression'.
		/// Constant: Is 'TinCompression' (default value is 'UTF8').
		/// -->
		public static string SESSION_OPTION_TinCompression = "TinCompression";

		/// <!-- 
		/// Name of attribute containing information about after how many timeouts the backend
		/// connection will be checked (attribute `cycle').
		/// Constant: Is 'NetworkCheckInterval' (default value is '10').
		/// -->
		public static string SESSION_OPTION_NetworkCheckInterval = "NetworkCheckInterval";

		/// <!-- 
		/// Name of attribute containing information about after how many network check cycles 
		/// a heartbeat request will be sent for checking the backend connection status 
		/// (attribute `send').
		/// Constant: Is 'NetworkSendInterval' (default value is '12').
		/// -->
		public static string SESSION_OPTION_NetworkSendInterval = "NetworkSendInterval";

		/// <summary>
		/// Backing delegate for OpenResult. It is null while no handler is attached.
		/// </summary>
		private OpenResultEventHandler m_OpenResult;

		public event OpenResultEventHandler OpenResult
		{
			// Synchronized locks on this instance. Add and remove on all four events therefore
			// serialize with each other and with any lock(this) on the session.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				// Combine with a null list returns the added handler, and removing the last
				// handler sets the field back to null.
				m_OpenResult = (OpenResultEventHandler)Delegate.Combine(m_OpenResult, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				m_OpenResult = (OpenResultEventHandler)Delegate.Remove(m_OpenResult, value);
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		protected void raise_OpenResult(Int32 result, string errorMessage)
		{
			OpenResultEventHandler handler;
			// The field is copied to a local first, so a handler removed on another thread after
			// the null check cannot cause a NullReferenceException.
			if ((handler = this.m_OpenResult) != null)
				handler(result, errorMessage);
		}

		private ConnectionProblemEventHandler m_ConnectionProblem;

		public event ConnectionProblemEventHandler ConnectionProblem
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				m_ConnectionProblem = (ConnectionProblemEventHandler)Delegate.Combine(m_ConnectionProblem, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				m_ConnectionProblem = (ConnectionProblemEventHandler)Delegate.Remove(m_ConnectionProblem, value);
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		protected void raise_ConnectionProblem(Int32 problemType, Int32 problemId, Int32 time, string errorMessage)
		{
			ConnectionProblemEventHandler handler;
			if ((handler = this.m_ConnectionProblem) != null)
				handler(problemType, problemId, time, errorMessage);
		}

		private ServiceStatusChangedEventHandler m_ServiceStatusChanged;

		public event ServiceStatusChangedEventHandler ServiceStatusChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				m_ServiceStatusChanged = (ServiceStatusChangedEventHandler)Delegate.Combine(m_ServiceStatusChanged, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				m_ServiceStatusChanged = (ServiceStatusChangedEventHandler)Delegate.Remove(m_ServiceStatusChanged, value);
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		protected void raise_ServiceStatusChanged(string service, Boolean up)
		{
			ServiceStatusChangedEventHandler handler;
			if ((handler = this.m_ServiceStatusChanged) != null)
				handler(service, up);
		}

		private RequestReplyEventHandler m_RequestReply;

		public event RequestReplyEventHandler RequestReply
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				m_RequestReply = (RequestReplyEventHandler)Delegate.Combine(m_RequestReply, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				m_RequestReply = (RequestReplyEventHandler)Delegate.Remove(m_RequestReply, value);
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		protected void raise_RequestReply(string name, Int16 messageType, MessageData messageData)
		{
			RequestReplyEventHandler handler;
			if ((handler = this.m_RequestReply) != null)
				handler(name, messageType, messageData);
		}

		unsafe internal void RequestReplyArrived(char* name, Int16 messageType, MessageData messageData)
		{
			// new string(char*) copies UTF-16 characters up to the first null character, so name
			// must be null-terminated. Handlers only ever see the managed copy.
			string reqname = new string(name);
			
			RequestReplyEventHandler handler;
			// Handlers run synchronously on the thread delivering the reply, in subscription
			// order. An exception from one skips the rest and propagates to the native caller.
			if ((handler = m_RequestReply) != null)
					handler(reqname, messageType, messageData);
		}
	}
}
