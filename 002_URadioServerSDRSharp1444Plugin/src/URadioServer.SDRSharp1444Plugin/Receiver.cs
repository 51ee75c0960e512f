/*
 * Adapts the SDR# control to the URadioServer receiver interface, which uses byte codes. Modes 1–8
 * map to SDR# detector types, and filters are bandwidths in kHz. Single-byte option values set
 * squelch, CW shift, AGC, audio filtering and FM stereo, while volume goes to the shared
 * AudioHandler. The last mode, filter and squelch are kept, so a tuning request that omits some of
 * them reuses the previous values. A mode change reports a new filter list through
 * AvailableModesChanged, and GetStatus polls the radio and raises RadioTextChanged when the RDS
 * text differs.
 */
using System;
using System.Collections.Generic;
using SDRSharp.Common;
using SDRSharp.Radio;
using URadioServer.Radio;

namespace URadioServer.SDRSharp1444Plugin
{
    internal class Receiver : IReceiver, IHasAudioRecorder
    {
        private static readonly byte[] availableModes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        private Plugin plugin;
        private ISharpControl control;
        private AudioHandler audiosource;
        /// <summary>
        /// Last values applied: rsquelch is replayed on each mode request, rmode starts as AM and
        /// rfilter as 15 kHz.
        /// </summary>
        private byte rsquelch;
        private byte rmode = 1;
        private byte rfilter = 15;

        public byte[] AvailableFilters { get; set; }

        public byte[] AvailableModes
        {
            get
            {
                return availableModes;
            }
        }

        public string RadioText { get; set; }

        AudioRecorder IHasAudioRecorder.AudioRecorder
        {
            get
            {
                return audiosource;
            }
        }

        ReceiverCapabilities IReceiver.Capabilities
        {
            get
            {
                return receiverCapabilities;
            }
        }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

        /// <summary>
        /// The single band covers 0 to 24 GHz expressed in Hz, and Options is empty.
        /// </summary>
        private ReceiverCapabilities receiverCapabilities = new ReceiverCapabilities()
        {
            Options = new ReceiverOptions[] { },
            Modes = new Dictionary<byte, string>()
            {
                {1, "AM"},
                {2, "WFM"},
                {3, "NFM"},
                {4, "LSB"},
                {5, "USB"},
                {6, "CW"},
                {7, "DSB"},
                {8, "RAW"},
            },
            Filters = new Dictionary<byte, string>()
            {
                {3, "3kHz"},
                {6, "6kHz"},
                {15, "15kHz"},
                {32, "32kHz"},
                {80, "80kHz"},
                {120, "120kHz"},
                {180, "180kHz"},
            },
            Bands = new FrequencyRange[]
            {
                new FrequencyRange(0, 24000000000)
            }
        };

        public Receiver(Plugin plugin, ISharpControl control, AudioHandler audiosource)
        {
            this.plugin = plugin;
            this.control = control;
            this.audiosource = audiosource;
            
            // Starts with the full list, the same set SetTuning assigns for WFM.
            AvailableFilters = new byte[] { 3, 6, 15, 32, 80, 120, 180 };
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.Volume: //Audio volume
                    // The volume byte becomes value × 1000 inside AudioHandler.
                    audiosource.SetVolume(Value);
                    return Result.OK;

                case ReceiverOptions.Squelch: //Squelch level
                    control.SquelchEnabled = (Value != 0);
                    // Maps 0–255 onto 0–100 with integer division, e.g. 128 → 12800 / 255 = 50; a
                    // value of 0 also disables squelch.
                    control.SquelchThreshold = (Value * 100 / 255);
                    rsquelch = Value;
                    return Result.OK;

                case ReceiverOptions.CWOffset: //Cw Offset
                    // 128 means zero shift, so 0 gives −128 and 255 gives +127.
                    control.CWShift = Value - 128;
                    return Result.OK;

                case ReceiverOptions.AGC://AGC
                    // Clamping to 1 also changes the caller's byte through ref.
                    if (Value > 1) Value = 1;
                    control.UseAgc = (Value != 0);
                    return Result.OK;

                case ReceiverOptions.AudioFilter://Audio Filter
                    if (Value > 1) Value = 1;
                    control.FilterAudio = (Value != 0);
                    return Result.OK;

                // Not supported, like any option without a case.
                case ReceiverOptions.AudioSquelch: //Audio squelch
                    return Result.ERR_Func;

                case ReceiverOptions.StereoMono://FM Stereo Enable
                    if (Value > 1) Value = 1;
                    control.FmStereo = (Value != 0);
                    return Result.OK;
                default:
                    return Result.ERR_Func;
            }
        }

        Result IReceiver.ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        void IReceiver.Close()
        {
            // While the plugin is closing, the radio is left as it is.
            if (!plugin.IsClosing)
                control.StopRadio();
        }

        void IReceiver.Configure(ISettingsCollection Config)
        {
        }

        Result IReceiver.GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            SquelchOpen = control.IsSquelchOpen;
            Online = control.IsPlaying;
            // Formatted as "service / text". The event fires only when this string differs from
            // the last one seen, which includes the first poll, when RadioText is still null.
            var newRadioText = string.Format("{0} / {1}", control.RdsProgramService, control.RdsRadioText);
            if (newRadioText != RadioText)
            {
                RadioText = newRadioText;
                if (RadioTextChanged != null)
                    RadioTextChanged(this, new RadioTextChangedEventArgs(newRadioText));
            }
            return Result.OK;
        }

        void IReceiver.Open()
        {
            control.StartRadio();
        }

        Result IReceiver.SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            // Zero keeps the current frequency.
            if (frequency != 0)
                control.SetFrequency((long)frequency, true);
            // With both mode and filter zero, the mode and bandwidth are untouched and the ref
            // values come back unchanged.
            if (mode != 0 || filter != 0)
            {
                byte previousMode = rmode;
                // Codes outside 1–8 leave the detector and rmode as they were.
                switch (mode)
                {
                    case 1://AM
                        control.DetectorType = DetectorType.AM;
                        rmode = mode;
                        break;
                    case 2://WFM
                        control.DetectorType = DetectorType.WFM;
                        rmode = mode;
                        break;
                    case 3://NFM
                        control.DetectorType = DetectorType.NFM;
                        rmode = mode;
                        break;
                    case 4://LSB
                        control.DetectorType = DetectorType.LSB;
                        rmode = mode;
                        break;
                    case 5://USB
                        control.DetectorType = DetectorType.USB;
                        rmode = mode;
                        break;
                    case 6://CW
                        control.DetectorType = DetectorType.CW;
                        rmode = mode;
                        break;
                    case 7://DSB
                        control.DetectorType = DetectorType.DSB;
                        rmode = mode;
                        break;
                    case 8://Raw
                        control.DetectorType = DetectorType.RAW;
                        rmode = mode;
                        break;
                }
                // Re-applies the stored squelch after any nonzero mode request, passing rsquelch
                // by ref.
                if (mode != 0)
                    SetOption(ReceiverOptions.Squelch, ref rsquelch);
                // On a real mode change the filter list is narrowed: LSB and USB get 3–15 kHz, AM,
                // NFM, CW, DSB and RAW go up to 32 kHz, and WFM gets the full list.
                if (mode != 0 && rmode != previousMode)
                {
                    if (rmode == 4 || rmode == 5)
                        AvailableFilters = new byte[] { 3, 6, 15 };
                    else if (rmode == 1 || rmode == 3 || rmode == 6 || rmode == 7 || rmode == 8)
                        AvailableFilters = new byte[] { 3, 6, 15, 32 };
                    else
                        AvailableFilters = new byte[] { 3, 6, 15, 32, 80, 120, 180 };
                    if (AvailableModesChanged != null)
                        AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
                }
                // Writes the effective mode and filter back through ref so the caller sees what
                // was applied.
                mode = rmode;
                // A filter of 0 reuses the previous bandwidth.
                if (filter == 0)
                    filter = rfilter;
                if (filter < 1)
                    filter = 1;
                // WFM caps: anything above 250 becomes 250, and 230 becomes 180.
                if (rmode == 2 && filter > 250)
                    filter = 250;
                if (rmode == 2 && filter == 230)
                    filter = 180;
                // Sideband modes cap at 15 kHz and the narrow modes at 32 kHz; for example, NFM
                // with filter 80 becomes 32.
                if (rmode == 4 || rmode == 5)
                    if (filter > 15)
                        filter = 15;
                if (rmode == 1 || rmode == 3 || rmode == 6 || rmode == 7 || rmode == 8)
                    if (filter > 32)
                        filter = 32;
                // Converts kHz to Hz, e.g. 32 → 32000.
                control.FilterBandwidth = filter * 1000;
                rfilter = filter;
            }
            return Result.OK;
        }
    }
}
