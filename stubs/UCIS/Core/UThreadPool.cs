// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UCIS
{
	/// <summary>
	/// A small pool of background worker threads. A queued item starts a new worker when no worker is waiting;
	/// a worker left idle for a minute ends. An exception thrown by an item raises OnException, or, with no
	/// subscriber, is written to Console.Error; the pool goes on either way.
	/// </summary>
	public class UThreadPool
	{
		public delegate void OnExceptionEventHandler(UThreadPool sender, ExceptionEventArgs e);

		public class ExceptionEventArgs : EventArgs
		{
			public ExceptionEventArgs(Exception exception)
			{
				Exception = exception;
			}

			public Exception Exception { get; private set; }
		}

		private const int IdleTimeout = 60000;
		private static readonly UThreadPool defaultPool = new UThreadPool();

		private readonly Queue<KeyValuePair<WaitCallback, object>> queue = new Queue<KeyValuePair<WaitCallback, object>>();
		private int alive, waiting;

		public static UThreadPool DefaultPool { get { return defaultPool; } }

		public event OnExceptionEventHandler OnException;

		public int ThreadsAlive { get { lock (queue) return alive; } }
		public int ThreadsIdle { get { lock (queue) return waiting; } }
		public int ThreadsBusy { get { lock (queue) return alive - waiting; } }

		/// <summary>Queues a call on the default pool and returns at once.</summary>
		public static void RunCall(WaitCallback callback, object state)
		{
			defaultPool.Queue(callback, state);
		}

		/// <summary>Runs a long-lived call on a dedicated thread of the default pool (counted as alive and busy while it runs).</summary>
		public static void RunTask(WaitCallback callback, object state)
		{
			defaultPool.StartThread(delegate { defaultPool.Invoke(callback, state); });
		}

		private void Queue(WaitCallback callback, object state)
		{
			if (callback == null) throw new ArgumentNullException("callback");
			lock (queue)
			{
				queue.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
				if (queue.Count > waiting) StartThread(Worker);
				else Monitor.Pulse(queue);
			}
		}

		private void StartThread(ThreadStart body)
		{
			lock (queue) alive++;
			try
			{
				new Thread(delegate ()
				{
					try
					{
						body();
					}
					finally
					{
						lock (queue) alive--;
					}
				}) { IsBackground = true, Name = "UThreadPool" }.Start();
			}
			catch
			{
				lock (queue) alive--;
				throw;
			}
		}

		private void Worker()
		{
			while (true)
			{
				KeyValuePair<WaitCallback, object> item;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						waiting++;
						bool pulsed = Monitor.Wait(queue, IdleTimeout);
						waiting--;
						if (!pulsed && queue.Count == 0) return;
					}
					item = queue.Dequeue();
				}
				Invoke(item.Key, item.Value);
			}
		}

		/// <summary>Runs one item; while it runs, its thread keeps the process alive (an idle worker does not).</summary>
		private void Invoke(WaitCallback callback, object state)
		{
			try
			{
				Thread.CurrentThread.IsBackground = false;
				callback(state);
			}
			catch (Exception ex)
			{
				OnExceptionEventHandler handler = OnException;
				try
				{
					if (handler != null) handler(this, new ExceptionEventArgs(ex));
					else Console.Error.WriteLine("UThreadPool: unhandled exception in a work item: " + ex);
				}
				catch (Exception ex2)
				{
					Console.Error.WriteLine("UThreadPool: the OnException handler failed: " + ex2);
				}
			}
			finally
			{
				Thread.CurrentThread.IsBackground = true;
			}
		}
	}
}
