/*
 * Holds a native request handle together with its event plumbing. RequestReply subscribers are
 * kept in one multicast delegate, and RequestReplyArrived turns a native null-terminated name into
 * a managed string before calling them with the message type and data. get_handle gives the raw
 * pointer to other types in the assembly, and both Dispose paths go through release_managed.
 */
using System;

namespace Galrenor.ClientAPI
{
	/// <!-- 
	/// This class represents a single request. An object of this class must be used 
	/// to open any type of request.
	/// -->
	public partial class ClientRequest : IDisposable
	{
		private unsafe void* _handle;
		private unsafe CCriticalSection* _lock;
		private Int32 m_EventQueueMode;

		internal unsafe void* get_handle()
		{
			return this._handle;
		}

		internal Boolean m_EventMappingInstalled = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		unsafe protected virtual void Dispose(Boolean disposing)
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

		private RequestReplyEventHandler m_RequestReply;

		public event RequestReplyEventHandler RequestReply
		{
			// Synchronized locks on this instance, so concurrent add and remove calls cannot lose
			// a subscriber.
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
			// Reading the delegate into a local first means a remove between the null test and the
			// call cannot leave a null delegate to invoke.
			if ((handler = this.m_RequestReply) != null)
				handler(name, messageType, messageData);
		}

		unsafe internal void RequestReplyArrived(char* name, Int16 messageType, MessageData messageData)
		{
			// new string(char*) reads up to the first null character, so name must point at a
			// null-terminated string.
			string reqname = new string(name);
			
			RequestReplyEventHandler handler;
			if ((handler = m_RequestReply) != null)
					handler(reqname, messageType, messageData);
		}
	}
}
