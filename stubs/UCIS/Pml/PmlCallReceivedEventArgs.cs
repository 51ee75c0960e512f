// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;

namespace UCIS.Pml
{
	/// <summary>A call (or one-way message) from the peer. For a call, Reply is sent back (PmlNull when left null).</summary>
	public class PmlCallReceivedEventArgs : EventArgs
	{
		public PmlCallReceivedEventArgs(PmlElement request)
		{
			Request = request;
		}

		public PmlElement Request { get; private set; }
		public PmlElement Reply { get; set; }
	}
}
