// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;

namespace UCIS.Pml
{
	/// <summary>The peer asks to open a sub-channel. Call Accept or Reject once; a request the handler leaves undecided is rejected.</summary>
	public class PmlChannelRequestReceivedEventArgs : EventArgs
	{
		private readonly PmlCommunicator communicator;
		private readonly long remoteId;
		private bool decided;

		internal PmlChannelRequestReceivedEventArgs(PmlCommunicator communicator, long remoteId, PmlElement data)
		{
			this.communicator = communicator;
			this.remoteId = remoteId;
			Data = data;
		}

		public PmlElement Data { get; private set; }

		/// <summary>Accepts the request and returns the new sub-channel.</summary>
		public IPmlChannel Accept()
		{
			lock (this)
			{
				if (decided) throw new InvalidOperationException("The channel request was already accepted or rejected");
				decided = true;
			}
			return communicator.AcceptChannel(remoteId);
		}

		/// <summary>Rejects the request; does nothing once it was decided.</summary>
		public void Reject()
		{
			lock (this)
			{
				if (decided) return;
				decided = true;
			}
			communicator.RejectChannel(remoteId);
		}
	}
}
