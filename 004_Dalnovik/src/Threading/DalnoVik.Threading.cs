/*
 * Runs a background consumer of queued items. Enqueue adds items under a lock and sets a
 * manual-reset event when the queue goes from empty to one item. The thread started by Start waits
 * on that event or the stop event and passes each dequeued item to Consume. Stop sets the stop
 * event and waits up to 30 seconds while the thread drains what remains.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Threading
{
	public abstract class QueuedConsumer<T> : IDisposable
	{

		private readonly ManualResetEvent _checkQueueEvent = new ManualResetEvent(false);
		private readonly Queue<T> _queue = new Queue<T>();
		private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		private Thread _pollingThread;

		/// <summary>
		/// Handles a single instance of the type of item
		/// </summary>
		protected abstract void Consume(T item);

		#region IDisposable Members
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Methods
		protected virtual void Dispose(bool disposing)
		{
			Tracer.LogEntrance();

			// local clean up
			if (_pollingThread != null && _pollingThread.IsAlive)
				Stop();
			_checkQueueEvent.Close();
			_stopEvent.Close();

			Tracer.LogExit();

		}

		public void Start()
		{
			Tracer.LogEntrance();

			if (_pollingThread != null && _pollingThread.IsAlive)
			{

			}

			_pollingThread = new Thread(PollQueue);
			_pollingThread.Start();

			Tracer.LogExit();
		}

		public void Stop()
		{
			Tracer.LogEntrance();
			_stopEvent.Set();
			if(_pollingThread != null)
				_pollingThread.Join(TimeSpan.FromSeconds(30));
			Tracer.LogExit();
		}

		public void Enqueue(T item)
		{
			lock (_queue)
			{
				_queue.Enqueue(item);
				if (_queue.Count == 1)
				{
					_checkQueueEvent.Set();
				}
			}
		}

		void PollQueue()
		{
			// Stop is listed first, so WaitAny returns 0 for it when both events are set.
			var handles = new[] { _stopEvent, _checkQueueEvent };

			while (true)
			{
				var index = WaitHandle.WaitAny(handles);
				if (index == 0)
				{
					//empty queue before returning
					while (_queue.Count > 0)
					{
						Consume(Dequeue());
					}
					return;
				}

				var item = Dequeue();
				Consume(item);
			}
		}

		T Dequeue()
		{
			lock (_queue)
			{
				var item = _queue.Dequeue();
				// Resetting only when the queue is empty keeps the event set while items remain,
				// so the loop keeps dequeuing without new signals.
				if (_queue.Count == 0)
					_checkQueueEvent.Reset();
				return item;
			}
		}
		#endregion

	}
}
