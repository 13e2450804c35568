/*
 * Runs one session's native event loop, initializing thread access before it and uninitializing
 * after it returns.
 */
namespace Galrenor.ClientAPI
{
	internal class SessionEventQueueRunner
	{
		unsafe public void* _handle;
		unsafe public void run()
		{
			NativeMethods.ClientSession_InitializeThreadAccess();
			NativeMethods.ClientSession_Run(_handle);
			NativeMethods.ClientSession_UninitializeThreadAccess();
		}
	}
}
