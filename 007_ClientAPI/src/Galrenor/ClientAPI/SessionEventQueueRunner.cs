namespace Galrenor.ClientAPI
{
	internal class SessionEventQueueRunner
	{
		unsafe public void* _handle;
		unsafe public void run()
		{
			// The queue thread initializes its own access, because the setting is per thread, and
			// uninitializes it after Run returns.
			Module1.ClientSession_InitializeThreadAccess();
			Module1.ClientSession_Run(_handle);
			Module1.ClientSession_UninitializeThreadAccess();
		}
	}
}
