using System;
using System.Collections.Generic;

namespace URadioServer.Radio
{
    /// <summary>
    /// Represents a range of frequencies that the receiver can tune to.
    /// </summary>
    public struct FrequencyRange
    {
        public FrequencyRange(ulong Begin, ulong End)
            : this()
        {
            this.Begin = Begin;
            this.End = End;
        }

        /// <summary>
        /// First frequency available in this range.
        /// </summary>
        /// <remarks>Always a multiple of 10</remarks>
        public ulong Begin { get; private set; }
        /// <summary>
        /// First frequency beyond the range.
        /// </summary>
        /// <remarks>Always a multiple of 10</remarks>
        public ulong End { get; private set; }
    }

    /// <summary>
    /// Pairs a mode index with its display name.
    /// </summary>
    public struct ReceiverMode
    {
        public ReceiverMode(int Index, string Name)
            : this()
        {
            this.Index = Index;
            this.Name = Name;
        }
        public int Index { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Pairs a filter index with its display name.
    /// </summary>
    public struct ReceiverFilter
    {
        public ReceiverFilter(int Index, string Name)
            : this()
        {
            this.Index = Index;
            this.Name = Name;
        }
        public int Index { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Description of a dynamic text that a receiver might have.
    /// </summary>
    /// <remarks>
    /// Some receivers can send dynamic RDS texts.  When the radio text changes RadioTextChanged is signalled.
    /// </remarks>
    public class RadioText
    {
        public string Name { get; private set; }
        public string Text { get; private set; }
        public RadioText(string Name) { this.Name = Name; }
    }

    public class ReceiverCapabilities
    {
        /// <summary>
        /// True when Index appears in Options; a linear search.
        /// </summary>
        public bool this[ReceiverOptions Index]
        {
            get { return Array.IndexOf(Options, Index) >= 0; }
        }

        /// <summary>
        /// Empty until the receiver fills it in.
        /// </summary>
        public FrequencyRange[] Bands = new FrequencyRange[0];
        /// <summary>
        /// radio reported key -> mode name
        /// </summary>
        public System.Collections.Generic.IDictionary<byte, string> Modes = new Dictionary<byte, string>();
        /// <summary>
        /// radio reported key -> filter name
        /// </summary>
        public System.Collections.Generic.IDictionary<byte, string> Filters = new Dictionary<byte, string>();

        /// <summary>
        /// By default every option is listed; a receiver that supports fewer has to replace this
        /// array.
        /// </summary>
        public ReceiverOptions[] Options = new ReceiverOptions[] { 
            ReceiverOptions.AGC, ReceiverOptions.Attenuator, ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.IfShift, 
            ReceiverOptions.Mode, ReceiverOptions.NoiseBlanker, ReceiverOptions.RadioText, ReceiverOptions.Signal, ReceiverOptions.Squelch, 
            ReceiverOptions.StereoMono, ReceiverOptions.Volume, ReceiverOptions.VSC 
        };

        public ReceiverCapabilities() { }
    }

    /// <summary>
    /// Carries the mode and filter keys now usable, as keys of Modes and Filters.
    /// </summary>
    public class AvailableModesChangedEventArgs : EventArgs
    {
        public byte[] Modes { get; private set; }
        public byte[] Filters { get; private set; }
        public AvailableModesChangedEventArgs(byte[] Modes, byte[] Filters)
        {
            // Stores the arrays passed in, not copies of them.
            this.Modes = Modes; this.Filters = Filters;
        }
    }

    public class RadioTextChangedEventArgs : EventArgs
    {
        public string Text { get; private set; }
        public RadioTextChangedEventArgs(string Text) { this.Text = Text; }
    }
}
