/*
 * Runs the native event loop of one request handle on the calling thread.
 */
namespace Galrenor.ClientAPI
{
	internal class RequestEventQueueRunner
	{
		unsafe public void* _handle;
		unsafe public void run()
		{
			NativeMethods.ClientRequest_Run(_handle);
		}
	}
}
