using System;

namespace Galrenor.ClientAPI
{
	public partial class ClientAdminSession : IDisposable
	{
		private unsafe CCriticalSection* _lock;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// MarshalSTR used
		unsafe public string GetTKSessionQueryString(Int32 queryid, Int32 attrid)
		{
			// None of these calls pass an instance handle, so every ClientAdminSession instance
			// works on the same native state. The returned BSTR is copied to a managed string and freed.
			return NativeMethods.TakeBSTR(NativeMethods.ClientAdminSession_GetTKSessionQueryString(queryid, attrid));
		}

		/// <!-- 
		/// Initialize a thread with respect to COM use. Must be called before any
		/// object and API call, and for each thread using any object or call of the API.
		/// -->
		unsafe public static void InitializeThreadAccess()
		{
			NativeMethods.ClientAdminSession_InitializeThreadAccess();
		}

		/// <!-- 
		/// Uninitialize a thread.
		/// -->
		unsafe public static void UninitializeThreadAccess()
		{
			// Call this on the same thread that called InitializeThreadAccess.
			NativeMethods.ClientAdminSession_UninitializeThreadAccess();
		}

		unsafe public Int32 GetNumTKSessionAttributes(Int32 sessionid)
		{
			return NativeMethods.ClientAdminSession_GetNumTKSessionAttributes(sessionid);
		}

		unsafe public Int32 CreateTKSessionQuery(Int32 sessionid)
		{
			return NativeMethods.ClientAdminSession_CreateTKSessionQuery(sessionid);
		}

		unsafe public Int32 AddTKSessionQueryAttribute(Int32 queryid, string name)
		{
			return NativeMethods.ClientAdminSession_AddTKSessionQueryAttribute(queryid, name);
		}

		unsafe public Boolean DestroyTKSessionQuery(Int32 queryid)
		{
			// A nonzero native result maps to true, and zero maps to false.
			return NativeMethods.ClientAdminSession_DestroyTKSessionQuery(queryid) != 0;
		}

		unsafe public Int32 UpdateTKSessionQueryValues(Int32 queryid)
		{
			return NativeMethods.ClientAdminSession_UpdateTKSessionQueryValues(queryid);
		}

		unsafe public Int32 GetTKSessionQueryInt(Int32 queryid, Int32 attrid)
		{
			return NativeMethods.ClientAdminSession_GetTKSessionQueryInt(queryid, attrid);
		}

		unsafe public void SetTKSessionQueryString(Int32 queryid, Int32 attrid, System.String value)
		{
			NativeMethods.ClientAdminSession_SetTKSessionQueryString(queryid, attrid, value);
		}

		unsafe public void SetTKSessionQueryInt(Int32 queryid, Int32 attrid, Int32 value)
		{
			NativeMethods.ClientAdminSession_SetTKSessionQueryInt(queryid, attrid, value);
		}

		unsafe public void UpdateTKSessionInfo()
		{
			NativeMethods.ClientAdminSession_UpdateTKSessionInfo();
		}

		unsafe public void SetHost(string host, Int32 port, string loginid)
		{
			NativeMethods.ClientAdminSession_SetHost(host, port, loginid);
		}

		unsafe public Boolean IsHostVisible()
		{
			// Same mapping: any nonzero result means the host is visible.
			return NativeMethods.ClientAdminSession_IsHostVisible() != 0;
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		unsafe protected virtual void Dispose(bool disposing)
		{
			// Both branches run the same release. Unlike ClientSession, disposing here never
			// uninitializes thread access.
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
	}
}
