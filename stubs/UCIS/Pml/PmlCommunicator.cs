// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UCIS.Pml
{
	/// <summary>
	/// Calls, one-way messages and sub-channels over one IPmlChannel; both ends of a link run this class.
	/// Every message on the channel is a PmlDictionary envelope with "T" (kind), "ID" (integer), "D" (payload) and "R" (integer):
	///   {T:"call", ID:c, D:request}    answered by {T:"reply", ID:c, D:reply}; c is the caller's id
	///   {T:"msg", ID:0, D:message}     one-way, not answered
	///   {T:"chreq", ID:a, D:data}      asks to open a sub-channel; a is the opener's id for it
	///   {T:"chack", ID:a, R:b}         accepted; b is the accepter's id for it
	///   {T:"chrej", ID:a}              rejected
	///   {T:"chmsg", ID:x, D:message}   a message on a sub-channel; x is the receiver's id for it
	///   {T:"chclose", ID:x}            the sender closed the sub-channel; x is the receiver's id for it
	/// Each end numbers its calls and channels from its own counter. Unknown kinds and ids are ignored.
	/// Incoming calls, messages and channel requests are handled on UThreadPool workers, so a slow handler does not stall
	/// the link (and calls may be handled concurrently, out of order); sub-channel messages are queued in order.
	/// Sub-channels end like every IPmlChannel here: ReadMessage returns null (see IPmlChannel).
	/// </summary>
	public class PmlCommunicator
	{
		private const int Timeout = 60000;

		private readonly IPmlChannel channel;
		private readonly object sync = new object();
		private readonly Dictionary<long, TaskCompletionSource<PmlElement>> calls = new Dictionary<long, TaskCompletionSource<PmlElement>>();
		private readonly Dictionary<long, TaskCompletionSource<SubChannel>> opening = new Dictionary<long, TaskCompletionSource<SubChannel>>();
		private readonly Dictionary<long, SubChannel> channels = new Dictionary<long, SubChannel>();
		private long nextId;
		private bool started, closed;

		/// <summary>A call or one-way message from the peer (raised on a worker thread).</summary>
		public event EventHandler<PmlCallReceivedEventArgs> CallReceived;
		/// <summary>The peer asks to open a sub-channel (raised on a worker thread).</summary>
		public event EventHandler<PmlChannelRequestReceivedEventArgs> ChannelRequestReceived;

		public PmlCommunicator(IPmlChannel channel, bool autoStart)
		{
			if (channel == null) throw new ArgumentNullException("channel");
			this.channel = channel;
			if (autoStart) Start();
		}

		/// <summary>Starts the receive loop on a background thread. When the channel ends, the communicator closes.</summary>
		public void Start()
		{
			lock (sync)
			{
				if (started) return;
				started = true;
			}
			new Thread(ReceiveLoop) { IsBackground = true, Name = "PmlCommunicator" }.Start();
		}

		/// <summary>Sends a call and waits for its reply: TimeoutException after 60 s, IOException when the link closes first.</summary>
		public PmlElement SyncRequest(PmlElement request)
		{
			TaskCompletionSource<PmlElement> reply = new TaskCompletionSource<PmlElement>();
			long id = Register(calls, reply);
			try
			{
				PmlDictionary call = Envelope("call", id);
				call.Add("D", request);
				channel.WriteMessage(call);
				return Await(reply);
			}
			finally
			{
				lock (sync) calls.Remove(id);
			}
		}

		/// <summary>Sends a one-way message.</summary>
		public void SendMessage(PmlElement message)
		{
			PmlDictionary msg = Envelope("msg", 0);
			msg.Add("D", message);
			channel.WriteMessage(msg);
		}

		/// <summary>Asks the peer to open a sub-channel; returns it once accepted, or null when rejected.</summary>
		public IPmlChannel CreateChannel(PmlElement data)
		{
			TaskCompletionSource<SubChannel> accepted = new TaskCompletionSource<SubChannel>();
			long id = Register(opening, accepted);
			try
			{
				PmlDictionary request = Envelope("chreq", id);
				request.Add("D", data);
				channel.WriteMessage(request);
				return Await(accepted);
			}
			finally
			{
				lock (sync) opening.Remove(id);
			}
		}

		/// <summary>Closes the channel, fails the pending calls and ends every sub-channel.</summary>
		public void Close()
		{
			List<TaskCompletionSource<PmlElement>> pendingCalls;
			List<TaskCompletionSource<SubChannel>> pendingOpens;
			List<SubChannel> subs;
			lock (sync)
			{
				if (closed) return;
				closed = true;
				pendingCalls = new List<TaskCompletionSource<PmlElement>>(calls.Values);
				pendingOpens = new List<TaskCompletionSource<SubChannel>>(opening.Values);
				subs = new List<SubChannel>(channels.Values);
				calls.Clear();
				opening.Clear();
				channels.Clear();
			}
			channel.Close();
			foreach (TaskCompletionSource<PmlElement> call in pendingCalls) call.TrySetCanceled();
			foreach (TaskCompletionSource<SubChannel> open in pendingOpens) open.TrySetCanceled();
			foreach (SubChannel sub in subs) sub.Ended();
		}

		private long Register<T>(Dictionary<long, T> table, T item)
		{
			lock (sync)
			{
				if (closed) throw new IOException("The Pml link is closed");
				table.Add(++nextId, item);
				return nextId;
			}
		}

		private static T Await<T>(TaskCompletionSource<T> completion)
		{
			if (!((IAsyncResult)completion.Task).AsyncWaitHandle.WaitOne(Timeout)) throw new TimeoutException("The peer did not answer within " + Timeout / 1000 + " s");
			if (completion.Task.IsCanceled) throw new IOException("The Pml link closed before the peer answered");
			return completion.Task.Result;
		}

		private static PmlDictionary Envelope(string type, long id)
		{
			return new PmlDictionary { { "T", type }, { "ID", id } };
		}

		private void ReceiveLoop()
		{
			try
			{
				PmlDictionary message;
				while ((message = channel.ReadMessage() as PmlDictionary) != null) Dispatch(message);
			}
			catch (Exception)
			{
				// A failed link ends like a closed one.
			}
			finally
			{
				Close();
			}
		}

		private void Dispatch(PmlDictionary message)
		{
			string type = (string)message["T"];
			long id = (long)message["ID"];
			PmlElement data = message["D"] ?? new PmlNull();
			switch (type)
			{
				case "call":
				case "msg":
					UThreadPool.RunCall(delegate { HandleCall(type == "call", id, data); }, null);
					break;
				case "reply":
					{
						TaskCompletionSource<PmlElement> call;
						lock (sync) calls.TryGetValue(id, out call);
						if (call != null) call.TrySetResult(data);
						break;
					}
				case "chreq":
					UThreadPool.RunCall(delegate { HandleChannelRequest(id, data); }, null);
					break;
				case "chack":
				case "chrej":
					{
						TaskCompletionSource<SubChannel> opener;
						SubChannel sub = null;
						long remoteId = (long)message["R"];
						lock (sync)
						{
							opening.TryGetValue(id, out opener);
							if (opener != null && type == "chack") channels.Add(id, sub = new SubChannel(this, id, remoteId));
						}
						if (opener != null) opener.TrySetResult(sub);
						else if (type == "chack") channel.WriteMessage(Envelope("chclose", remoteId)); // the opener gave up meanwhile
						break;
					}
				case "chmsg":
				case "chclose":
					{
						SubChannel sub;
						lock (sync)
						{
							channels.TryGetValue(id, out sub);
							if (type == "chclose") channels.Remove(id);
						}
						if (sub == null) break;
						if (type == "chmsg") sub.Deliver(data);
						else sub.Ended();
						break;
					}
			}
		}

		private void HandleCall(bool wantReply, long id, PmlElement request)
		{
			PmlCallReceivedEventArgs e = new PmlCallReceivedEventArgs(request);
			try
			{
				EventHandler<PmlCallReceivedEventArgs> handler = CallReceived;
				if (handler != null) handler(this, e);
			}
			finally
			{
				if (wantReply)
				{
					PmlDictionary reply = Envelope("reply", id);
					reply.Add("D", e.Reply);
					try
					{
						channel.WriteMessage(reply);
					}
					catch (Exception)
					{
						// The link is gone; the caller sees that itself.
					}
				}
			}
		}

		private void HandleChannelRequest(long remoteId, PmlElement data)
		{
			PmlChannelRequestReceivedEventArgs e = new PmlChannelRequestReceivedEventArgs(this, remoteId, data);
			try
			{
				EventHandler<PmlChannelRequestReceivedEventArgs> handler = ChannelRequestReceived;
				if (handler != null) handler(this, e);
			}
			finally
			{
				e.Reject();
			}
		}

		internal IPmlChannel AcceptChannel(long remoteId)
		{
			SubChannel sub;
			lock (sync)
			{
				if (closed) throw new IOException("The Pml link is closed");
				sub = new SubChannel(this, ++nextId, remoteId);
				channels.Add(sub.LocalId, sub);
			}
			PmlDictionary ack = Envelope("chack", remoteId);
			ack.Add("R", sub.LocalId);
			channel.WriteMessage(ack);
			return sub;
		}

		internal void RejectChannel(long remoteId)
		{
			try
			{
				channel.WriteMessage(Envelope("chrej", remoteId));
			}
			catch (Exception)
			{
				// The link is gone; the peer sees that itself.
			}
		}

		/// <summary>A sub-channel multiplexed on the link. Messages from the peer are queued until read.</summary>
		private class SubChannel : IPmlChannel
		{
			private readonly PmlCommunicator owner;
			private readonly Queue<PmlElement> queue = new Queue<PmlElement>();
			private bool open = true;
			internal readonly long LocalId, RemoteId;

			public SubChannel(PmlCommunicator owner, long localId, long remoteId)
			{
				this.owner = owner;
				LocalId = localId;
				RemoteId = remoteId;
			}

			public bool IsOpen { get { lock (queue) return open; } }

			internal void Deliver(PmlElement message)
			{
				lock (queue)
				{
					if (!open) return;
					queue.Enqueue(message);
					Monitor.PulseAll(queue);
				}
			}

			/// <summary>The peer or the link ended the channel: the queued messages can still be read, then null.</summary>
			internal void Ended()
			{
				lock (queue)
				{
					open = false;
					Monitor.PulseAll(queue);
				}
			}

			public PmlElement ReadMessage()
			{
				lock (queue)
				{
					while (open && queue.Count == 0) Monitor.Wait(queue);
					return queue.Count > 0 ? queue.Dequeue() : null;
				}
			}

			public IAsyncResult BeginReadMessage(AsyncCallback callback, object state)
			{
				return PmlChannelAsync.Begin(ReadMessage, callback, state);
			}

			public PmlElement EndReadMessage(IAsyncResult asyncResult)
			{
				return PmlChannelAsync.End(asyncResult);
			}

			public void WriteMessage(PmlElement message)
			{
				if (!IsOpen) throw new ObjectDisposedException(GetType().FullName);
				PmlDictionary msg = Envelope("chmsg", RemoteId);
				msg.Add("D", message);
				owner.channel.WriteMessage(msg);
			}

			public void Close()
			{
				bool wasOpen;
				lock (queue)
				{
					wasOpen = open;
					open = false;
					queue.Clear();
					Monitor.PulseAll(queue);
				}
				lock (owner.sync) owner.channels.Remove(LocalId);
				if (!wasOpen) return;
				try
				{
					owner.channel.WriteMessage(Envelope("chclose", RemoteId));
				}
				catch (Exception)
				{
					// The link is gone; the peer sees that itself.
				}
			}
		}
	}
}
