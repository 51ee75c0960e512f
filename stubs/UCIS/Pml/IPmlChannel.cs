// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Threading.Tasks;

namespace UCIS.Pml
{
	/// <summary>
	/// A two-way channel of Pml messages.
	/// End of stream (conflict C4 of UCIS.md): ReadMessage and EndReadMessage return <c>null</c> once the channel has ended
	/// (the peer closed it, or it was closed locally); a real message is never null (a sent PmlNull arrives as a PmlNull).
	/// Errors of the underlying transport other than a clean end are thrown.
	/// </summary>
	public interface IPmlChannel
	{
		bool IsOpen { get; }
		PmlElement ReadMessage();
		IAsyncResult BeginReadMessage(AsyncCallback callback, object state);
		PmlElement EndReadMessage(IAsyncResult asyncResult);
		void WriteMessage(PmlElement message);
		void Close();
	}

	/// <summary>The asynchronous read of the channels: a blocking ReadMessage on a dedicated task, whose Task is the IAsyncResult.</summary>
	internal static class PmlChannelAsync
	{
		public static IAsyncResult Begin(Func<PmlElement> read, AsyncCallback callback, object state)
		{
			Task<PmlElement> task = Task.Factory.StartNew(s => read(), state, TaskCreationOptions.LongRunning);
			if (callback != null) task.ContinueWith(t => callback(t));
			return task;
		}

		public static PmlElement End(IAsyncResult asyncResult)
		{
			return ((Task<PmlElement>)asyncResult).GetAwaiter().GetResult();
		}
	}
}
