/*
 * Carries a receiver's tuning state, frequency plus mode and filter codes, as read-only event data
 * for tuning-change notifications.
 */
using System;

namespace URadioServer.Radio
{
	public class TuningChangedEventArgs : EventArgs
	{
		public ulong Frequency { get; private set; }
		public byte Mode { get; private set; }
		public byte Filter { get; private set; }
		public TuningChangedEventArgs(ulong Frequency, byte Mode, byte Filter)
		{
			this.Frequency = Frequency;
			this.Mode = Mode;
			this.Filter = Filter;
		}
	}
}
