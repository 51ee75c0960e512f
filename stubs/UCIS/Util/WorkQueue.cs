// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UCIS.Util
{
	/// <summary>
	/// Hands queued items to a handler on one background thread, one at a time, in FIFO order. The thread starts with
	/// the first item and ends after 5 s without items. A handler exception is written to Console.Error and the queue goes on.
	/// </summary>
	public class WorkQueue<T>
	{
		private readonly Action<T> handler;
		private readonly Queue<T> queue = new Queue<T>();
		private bool running;

		public WorkQueue(Action<T> handler)
		{
			if (handler == null) throw new ArgumentNullException("handler");
			this.handler = handler;
		}

		public void Enqueue(T item)
		{
			lock (queue)
			{
				queue.Enqueue(item);
				if (running)
				{
					Monitor.Pulse(queue);
					return;
				}
				running = true;
			}
			new Thread(Consume) { IsBackground = true, Name = "WorkQueue" }.Start();
		}

		private void Consume()
		{
			while (true)
			{
				T item;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						if (!Monitor.Wait(queue, 5000) && queue.Count == 0)
						{
							running = false;
							return;
						}
					}
					item = queue.Dequeue();
				}
				try
				{
					handler(item);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("WorkQueue: the handler failed: " + ex);
				}
			}
		}
	}
}
