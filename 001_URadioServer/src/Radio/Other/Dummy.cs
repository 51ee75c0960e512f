/*
 * Simulated receiver with no hardware: Open, Configure and Close do nothing. GetStatus ramps a
 * signal byte and opens squelch above 10. ChangeRadioText steps through a five-text cycle and
 * raises RadioTextChanged. SetTuning clamps the frequency, picks a filter list by mode, snaps the
 * filter into one of three groups and raises AvailableModesChanged. Handler lists are changed
 * under lock(this).
 */
using System;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
    public class Dummy : IReceiver
    {
        /// <summary>
        /// SetTuning snaps incoming filters by range: below 10 becomes 6, below 30 becomes 15,
        /// anything higher becomes 50.
        /// </summary>
        const byte EM_MODE_A = 1;
        const byte EM_MODE_B = 2;
        const byte EM_FILTER_1 = 6;
        const byte EM_FILTER_2 = 15;
        const byte EM_FILTER_3 = 50;

        private int _RadioTextI = 0;
        private byte _Signal;

        public Dummy()
        {
            Capabilities = new ReceiverCapabilities();
            Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(100, 500000000) };
            Capabilities.Modes.Add(EM_MODE_A, "Mode A");
            Capabilities.Modes.Add(EM_MODE_B, "Mode B");
            Capabilities.Filters.Add(EM_FILTER_1, "Filter 1");
            Capabilities.Filters.Add(EM_FILTER_2, "Filter 2");
            Capabilities.Filters.Add(EM_FILTER_3, "Filter 3");
            RadioText = "Default radio text";
            // Starts with the filter list that SetTuning assigns for mode A.
            AvailableFilters = new byte[] { EM_FILTER_1, EM_FILTER_2 };
        }

        private EventHandler<AvailableModesChangedEventArgs> _AvailableModesChanged;
        
        public byte[] AvailableModes
        { 
            // A new array is built on every read, so callers cannot change the stored modes.
            get { return new byte[] { EM_MODE_A, EM_MODE_B }; }
        }

        public byte[] AvailableFilters
        {
            get;
            private set;
        }

        public ReceiverCapabilities Capabilities
        {
            get;
            private set;
        }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged
        {
            add { lock (this) { _AvailableModesChanged += value; } }
            remove { lock (this) { _AvailableModesChanged -= value; } }
        }

        /// <summary>
        /// Cycle: call 1 sets "First radio text", calls 2 to 4 set "Radio text #2" to "#4", and
        /// call 5 sets "Last radio text" and resets the counter, so call 6 starts again with
        /// "First". The event fires on every call.
        /// </summary>
        public Result ChangeRadioText()
        {
            _RadioTextI++;
            if (_RadioTextI == 1) 
                RadioText = "First radio text";
            else if (_RadioTextI < 5)
                RadioText = "Radio text #" + _RadioTextI;
            else
            {
                _RadioTextI = 0;
                RadioText = "Last radio text";
            }
            if (_RadioTextChanged != null)
                _RadioTextChanged(this, new RadioTextChangedEventArgs(RadioText));
            return Result.OK;
        }

        public void Open() { }

        public void Configure(ISettingsCollection Config) { }

        public void Close() { }

        /// <summary>
        /// _Signal starts at 0, so the first call reports 1; after 255 it wraps to 0. Squelch opens
        /// from the 11th call, when the signal reaches 11.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            Online = true;
            if (_Signal == 255)
                _Signal = 0;
            else
                _Signal++;
            Signal = _Signal;
            SquelchOpen = _Signal > 10;
            return Result.OK;
        }

        private EventHandler<RadioTextChangedEventArgs> _RadioTextChanged;
        public string RadioText
        {
            get;
            private set;
        }

        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged
        {
            add { lock (this) { _RadioTextChanged += value; } }
            remove { lock (this) { _RadioTextChanged -= value; } }
        }

        /// <summary>
        /// Volume, squelch and attenuator are accepted with Value left unchanged and nothing
        /// stored; every other option returns ERR_Func.
        /// </summary>
        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.Volume:
                	break;
                case ReceiverOptions.Squelch:
                    break;
                case ReceiverOptions.Attenuator:
                    break;
                default: return Result.ERR_Func;
            }
            return Result.OK;
        }

        /// <summary>
        /// A frequency of 0 is left alone, 1 to 999 becomes 1000, and anything above 50,000,000 is
        /// clamped. Mode B offers filters 15 and 50; any other nonzero mode is forced to A with
        /// filters 6 and 15; mode 0 keeps the current list. AvailableModesChanged is raised on
        /// every call, even for mode 0. Example: filter 20 is returned as 15, whatever the current
        /// list is.
        /// </summary>
        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            if (frequency > 0 && frequency < 1000)
                frequency = 1000;
            else if (frequency > 50000000)
                frequency = 50000000;
            if (mode == EM_MODE_B)
                AvailableFilters = new byte[] { EM_FILTER_2, EM_FILTER_3 };
            else if (mode > 0)
            {
                AvailableFilters = new byte[] { EM_FILTER_1, EM_FILTER_2 };
                mode = EM_MODE_A;
            }
            if (_AvailableModesChanged != null)
                _AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
            if (filter > 0)
            {
                if (filter < 10)
                    filter = EM_FILTER_1;
                else if (filter < 30)
                    filter = EM_FILTER_2;
                else
                    filter = EM_FILTER_3;
            }
            return Result.OK;
        }
    }
}
