using System.Collections.Generic;
using System.Threading;

namespace Dranono.Utils4
{
	/// <summary>
	/// Runs queued jobs one at a time, first in first out, on one background thread started by the
	/// first Add.
	/// </summary>
	public class SingleThreadWorker : System.IDisposable
	{
		private Thread m_thread;

		public void Dispose()
		{
			if(m_thread != null) 
			{
				m_stopEvent.Set() ;
				// Waits at most ten seconds for a running job.
				m_thread.Join(10000);
			}
		}

		private readonly object m_lock = new object();
		Queue<QueueEntry> m_queue = new Queue<QueueEntry>();
		ManualResetEvent m_queueEvent = new ManualResetEvent(false);
		ManualResetEvent m_stopEvent = new ManualResetEvent(false);
		private void _Add(WaitCallback callback, object state, System.Action action)
		{
			lock (m_lock)
			{
				// Make sure thread has been started
				if(m_thread == null) 
				{
					m_thread = new Thread(worker);
					m_thread.IsBackground = true;
					m_thread.Start();
				}
				
				QueueEntry qe = new QueueEntry();
				qe.callback = callback;
				qe.state = state;
				qe.action = action;

				m_queue.Enqueue(qe);
			}
			// The event is set after the lock is released. The worker resets it only under the
			// lock when the queue is empty, so a new job is never missed.
			m_queueEvent.Set();
		}

		public void Add(WaitCallback callback, object state)
		{
			_Add(callback, state, null);
		}

		public void Add(WaitCallback callback)
		{
			_Add(callback, null, null);
		}

		public void Add(System.Action action)
		{
			_Add(null, null, action);
		}

		class QueueEntry {
			public WaitCallback callback;
			public object state;
			public System.Action action;
		}


		void worker()
		{
			WaitHandle[] handles = new WaitHandle[] { m_stopEvent, m_queueEvent };

			while(true) {
				// When both events are signalled, WaitAny returns the lowest index, so stop wins
				// and queued jobs are dropped.
				switch(WaitHandle.WaitAny(handles)) 
				{
					case 0:
						// stopEvent triggered; exit the thread
						return;
					case 1:
						// queueEvent triggered
						process();
						break;
				}
			}
		}

		void process()
		{
			QueueEntry qe;

			lock (m_lock) 
			{
				if(m_queue.Count == 0)
					return;

				qe = m_queue.Dequeue();

				if(m_queue.Count == 0) 
					m_queueEvent.Reset();
			}

			try 
			{
				if(qe.action == null)
				{
					qe.callback(qe.state);
				}
				else
				{
					qe.action();
				}
			}
			catch
			{
				// A failing job is dropped and the thread goes on with the next one; an exception
				// left to end this background thread would end the whole process.
			}
		}
	}
}
