/*
 * Drives an Icom CI-V receiver over a serial port: Configure and Open pick the port, line options
 * and bus address, and the public tuning, option and status calls become framed commands. Every
 * command goes through SendCommand, which writes FE FE address E0 command arguments FD and
 * requires a frame of the same length with the same command byte to come back. SetCommand then
 * reads a six-byte acknowledgement, while QueryCommand reads a data reply. Errors set _CommError,
 * which GetStatus uses to track the online state; on each change from offline to online it resends
 * the last tuning, volume and squelch and may probe which modes and filters the radio accepts.
 * Configure must run before Open, and Open before any radio call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UCIS.Util;
using System.IO.Ports;
using System.Threading;

namespace Radio.Icom
{
    /// <summary>
    /// Implements the receiver, plugin-settings and serial-port interfaces; KnownModes,
    /// InitKnownModes, DetectModes_Check and Configure are the points a subclass such as
    /// CIV_Perseus changes.
    /// </summary>
    public class CIV : URadioServer.Radio.IReceiver, URadioServer.IPluginSettings, URadioServer.Radio.IHasSerialPort
    {

        /// <summary>
        /// Bus addresses of two receiver models; TransceiverCode is compared against ICR8500 to
        /// choose model-specific IF-shift and noise-blanker handling.
        /// </summary>
        public enum CIVAddress : byte
        {
            ICR8500 = 0x4A,
            ICR9000 = 0x2A
        }

        /// <summary>
        /// Command bytes placed at index 4 of each frame; replies are matched against the same
        /// byte.
        /// </summary>
        private enum ECIVCommand : byte
        {
            SetFrequency = 0x05,
            SetMode = 0x06,
            SetAttenuator = 0x11,
            SetAntenna = 0x12,
            SetLevel = 0x14,
            GetStatus = 0x15,
            SetFlag = 0x16,
            GetTransceiverID = 0x19
        }

        /// <summary>
        /// Raised from SetMode after each acknowledged mode change, carrying the current
        /// AvailableModes and AvailableFilters arrays; add and remove are synchronized on this
        /// instance.
        /// </summary>
        public event System.EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> AvailableModesChanged
        {
            [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] add
            {
                _AvailableModesChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] remove
            {
                _AvailableModesChanged -= value;
            }
        }
        private System.EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> _AvailableModesChanged;
        public event System.EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> RadioTextChanged
        {
            [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] add
            {
                _RadioTextChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] remove
            {
                _RadioTextChanged -= value;
            }
        }
        private System.EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> _RadioTextChanged;

        /// <summary>
        /// Exposes the port created by Open; null until Open has run.
        /// </summary>
        public SerialPort SerialPort
        {
            get { return this.COM; }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, then overrides its defaults. Because
        /// TransceiverCode is set here, Open will not replace it with the configured address, so
        /// model-specific behaviour follows this argument.
        /// </summary>
        public CIV(int Address, int Baudrate, bool DTR) : this()
        {
            this._DefaultAddress = (CIVAddress)(byte)Address;
            this._DefaultBaudrate = Baudrate;
            this._DefaultDTR = DTR;
            this.TransceiverCode = _DefaultAddress;
        }
        /// <summary>
        /// Same as the int overload but takes the enum value directly.
        /// </summary>
        public CIV(CIVAddress Address, int Baudrate, bool DTR) : this()
        {
            this._DefaultAddress = Address;
            this._DefaultBaudrate = Baudrate;
            this._DefaultDTR = DTR;
            this.TransceiverCode = Address;
        }
        
        /// <summary>
        /// Maps this class's own mode codes to display names; SetMode translates the codes to CI-V
        /// mode bytes. Called from the base constructor, so an override runs before the subclass
        /// constructor body and must only touch KnownModes.
        /// </summary>
        protected virtual void InitKnownModes()
        {
            KnownModes.Add(0x01,"AM");
            KnownModes.Add(0x03, "NFM");
            KnownModes.Add(0x02, "WFM");
            KnownModes.Add(0x04, "LSB");
            KnownModes.Add(0x05, "USB");
            KnownModes.Add(0x06, "CW");
            KnownModes.Add(0x80, "RTTY"); // 0x80=128
            KnownModes.Add(0x81, "CW-R"); // 0x81=129
            KnownModes.Add(0x82, "RTTY-R"); // 0x82=130
            KnownModes.Add(0x83, "S-AM");
            KnownModes.Add(0x84, "PSK");
            KnownModes.Add(0x85, "D-STAR");
        }

        /// <summary>
        /// Maps each mode code to the filter widths that passed detection in GetStatus; SetMode
        /// narrows AvailableFilters to this list when the mode is present. Empty until detection
        /// runs.
        /// </summary>
        private Dictionary<byte, byte[]> _ModeFilters = new Dictionary<byte, byte[]>();
        /// <summary>
        /// Capabilities start with every known mode and all three widths (6 narrow, 15 medium, 50
        /// wide); GetStatus may later shrink both. _DefaultAddress 0 leaves TransceiverCode at 0,
        /// so Open sets it from the configured address.
        /// </summary>
        public CIV() : base()
        { 
            Capabilities = new URadioServer.Radio.ReceiverCapabilities();
            Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(1000, 1300000000) };
            KnownModes = new Dictionary<byte, string>();
            InitKnownModes();
            Capabilities.Modes.Clear();
            foreach (KeyValuePair<byte, string> KnownMode in KnownModes)
                Capabilities.Modes.Add(KnownMode.Key, KnownMode.Value);
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(6, "NARROW");
            Capabilities.Filters.Add(15, "MEDIUM");
            Capabilities.Filters.Add(50, "WIDE");
            Capabilities.Options = new URadioServer.Radio.ReceiverOptions[] { URadioServer.Radio.ReceiverOptions.Volume, URadioServer.Radio.ReceiverOptions.Squelch, URadioServer.Radio.ReceiverOptions.Attenuator,
                                                                              URadioServer.Radio.ReceiverOptions.NoiseBlanker, URadioServer.Radio.ReceiverOptions.AGC };
            AvailableFilters = new byte[] { 6, 15, 50 };
            AvailableModes = ArrayUtil.ToArray(KnownModes.Keys);
            _DefaultBaudrate = 19200;
            _DefaultAddress = 0;
            _DefaultDTR = false;
            _ModeFiltersDetected = false;
        }

        /// <summary>
        /// Each key here is one that Configure and Open read back; those methods parse booleans
        /// with int.Parse, so stored values are expected as 0 or 1. DetectModes defaults to index
        /// 1, and any index above 0 enables detection in GetStatus.
        /// </summary>
        public URadioServer.UserSetting[] GetSettings()
        {
            return new URadioServer.UserSetting[] { 
                URadioServer.UserSetting.NewNumeric("Radio.Icom.CIV.BaudRate", 75, 128000, _DefaultBaudrate), 
                URadioServer.UserSetting.NewSelectText("Radio.Icom.CIV.ComPort", SerialPort.GetPortNames()), 
                URadioServer.UserSetting.NewBoolean("Radio.Icom.CIV.DTR", _DefaultDTR), URadioServer.UserSetting.NewBoolean("Radio.Icom.CIV.RTS", true), 
                URadioServer.UserSetting.NewNumeric("Radio.Icom.CIV.Address", 0, 255, (byte)_DefaultAddress), 
                URadioServer.UserSetting.NewSelectNum("Radio.Icom.CIV.DetectModes", new string[] { "Disabled", "Startup", "Change" }, 1),  
                URadioServer.UserSetting.NewSelectNum("Radio.Icom.CIV.AntennaSwitch", new string[] { "Disabled", "Enabled" })
            };
        }

        /// <summary>
        /// Widths SetMode may choose from; SetMode replaces the array with the detected list for
        /// the mode being set, when one exists.
        /// </summary>
        public byte[] AvailableFilters { get; private set; }
        /// <summary>
        /// Mode codes offered to clients; GetStatus rebuilds the array from the modes that passed
        /// detection.
        /// </summary>
        public byte[] AvailableModes { get; private set; }
        public URadioServer.Radio.ReceiverCapabilities Capabilities { get; private set; }

        private URadioServer.ISettingsCollection _Configuration;

        Thread _Worker;

        /// <summary>
        /// Must run before Open, which reads every setting through _Configuration. A nonzero
        /// AntennaSwitch value adds the AntennaSwitch option and lets SetOption accept it.
        /// </summary>
        public virtual void Configure(URadioServer.ISettingsCollection Config)
        {
            _Configuration = Config;
            _AntennaSwitch = int.Parse(_Configuration.GetItem("Radio.Icom.CIV.AntennaSwitch", "0")) != 0;
            if (_AntennaSwitch)
                Capabilities.Options = new URadioServer.Radio.ReceiverOptions[] { URadioServer.Radio.ReceiverOptions.Volume, URadioServer.Radio.ReceiverOptions.Squelch, 
                                                                                  URadioServer.Radio.ReceiverOptions.Attenuator, URadioServer.Radio.ReceiverOptions.NoiseBlanker, 
                                                                                  URadioServer.Radio.ReceiverOptions.AGC, URadioServer.Radio.ReceiverOptions.AntennaSwitch };
        }

        #region CI-V implementation
        /// <summary>
        /// Address written into byte 2 of every frame, taken from settings in Open;
        /// TransceiverCode, by contrast, selects model behaviour.
        /// </summary>
        private CIVAddress _RadioAddress;

        /// <summary>
        /// Reads the address, detection level and line settings, then opens the port 8N1 with no
        /// handshake. The 1000 ms read timeout makes ReadByte in readReply throw TimeoutException
        /// when the radio stays silent, and the callers turn that into a communication error.
        /// PortName is set only when configured; otherwise SerialPort's default name is used.
        /// </summary>
        public void Open()
        {
            this._RadioAddress = (CIVAddress)byte.Parse(_Configuration.GetItem("Radio.Icom.CIV.Address", ((byte)_DefaultAddress).ToString()));
            this._DetectModes = int.Parse(_Configuration.GetItem("Radio.Icom.CIV.DetectModes", "1"));
            // Only the parameterless constructor leaves TransceiverCode at 0; in that case the
            // configured bus address also picks the model behaviour.
            if (TransceiverCode == 0) 
                TransceiverCode = _RadioAddress;
            COM = new SerialPort();
            if (_Configuration.Contains("Radio.Icom.CIV.ComPort"))
                COM.PortName = _Configuration["Radio.Icom.CIV.ComPort"];
            COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Icom.CIV.BaudRate", _DefaultBaudrate.ToString()));
            COM.DataBits = 8;
            COM.Handshake = Handshake.None;
            COM.DtrEnable = int.Parse(_Configuration.GetItem("Radio.Icom.CIV.DTR", _DefaultDTR ? "1" : "0")) != 0;
            COM.RtsEnable = int.Parse(_Configuration.GetItem("Radio.Icom.CIV.RTS", "1")) != 0;
            COM.Parity = Parity.None;
            COM.Encoding = Encoding.Default;
            COM.StopBits = StopBits.One;
            COM.ReadBufferSize = 1024;
            COM.WriteBufferSize = 1024;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            COM.Open();
        }

        private SerialPort COM;
        /// <summary>
        /// Requires Open to have created COM.
        /// </summary>
        public void Close()
        {
            COM.Close();
        }

        /// <summary>
        /// Returns true if CIV_CapHacks.CheckMode accepts the pair for TransceiverCode; otherwise
        /// tries a forced SetMode, which on success really switches the radio and updates _Mode and
        /// _Filter.
        /// </summary>
        protected virtual bool DetectModes_Check(byte Mode, byte Filter)
        {
            return CIV_CapHacks.CheckMode(TransceiverCode, Mode, Filter) || SetMode(Mode, Filter, true) == URadioServer.Radio.Result.OK;
        }

        /// <summary>
        /// Polls the signal level with command 0x15, sub-command 0x02, then uses the resulting
        /// _CommError to update the online state. Always returns OK; the outcome is reported in
        /// Online, and Signal is 0 when the query fails.
        /// </summary>
        public URadioServer.Radio.Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            Signal = QueryCommand(ECIVCommand.GetStatus, 0x02);
            if (_CommError)
            {
                this._Online = false;
            }
            else if (!_CommError && !_Online)
            {
                // _Online is set before the state is resent because SetOption returns ERR_Offline
                // while it is false. With nothing tuned yet, the zero mode and filter fall back to
                // fields that are also 0, so SetMode picks AM and the width nearest to 0, which is
                // 6.
                this._Online = true;
                URadioServer.Radio.Result ret = SetTuningA(ref _Frequency, ref _Mode, ref _Filter, true);
                if (ret != URadioServer.Radio.Result.OK)
                    URadioServer.Logger.Log("Icom CI-V: Couldn't reset tuning: " + ret);
                SetOption(URadioServer.Radio.ReceiverOptions.Volume, ref _Volume);
                SetOption(URadioServer.Radio.ReceiverOptions.Squelch, ref _Squelch);
                // Detection runs once per instance unless AvailableModes ended up empty. Each
                // known mode is tried with widths 6, 15 and 50, and a mode is kept only if at
                // least one width is accepted.
                if (_DetectModes > 0)
                {
                    if (!_ModeFiltersDetected || AvailableModes.Length == 0)
                    {
                        URadioServer.Logger.LogA("Icom CI-V: Detecting supported modes...");
                        // Saved because the forced SetMode calls made while probing retune the
                        // radio and overwrite _Mode and _Filter.
                        byte TunedMode = _Mode, TunedFilter = _Filter;
                        List<byte> Filters = new List<byte>();
                        Capabilities.Modes.Clear();
                        foreach (byte Checkmode in KnownModes.Keys)
                        {
                            List<byte> ModeFilterList = new List<byte>();
                            foreach (byte Checkfilter in new byte[] { 6, 15, 50 })
                            {
                                if (DetectModes_Check(Checkmode, Checkfilter))
                                {
                                    ModeFilterList.Add(Checkfilter);
                                    // Filters collects every width accepted by any mode, in
                                    // first-accepted order, and becomes the new filter list below.
                                    if (!Filters.Contains(Checkfilter)) Filters.Add(Checkfilter);
                                }
                            }
                            if (ModeFilterList.Count > 0)
                            {
                                _ModeFilters.Add(Checkmode, ModeFilterList.ToArray());
                                Capabilities.Modes.Add(Checkmode, KnownModes[Checkmode]);
                            }
                        }
                        AvailableModes = new byte[Capabilities.Modes.Keys.Count];
                        Capabilities.Modes.Keys.CopyTo(AvailableModes, 0);
                        Capabilities.Filters.Clear();
                        string s;
                        // Rebuilds the filter labels from the widths found; because only 6, 15 and
                        // 50 are probed, each gets the same name as in the constructor.
                        foreach (byte Filter in Filters)
                        {
                            s = null;
                            switch (Filter)
                            {
                                case 6: s = "NARROW"; break;
                                case 15: s = "MEDIUM"; break;
                                case 50: s = "WIDE"; break;
                                default: s = "ERR"; break; 
                            }
                            Capabilities.Filters.Add(Filter, s);
                        }
                        // Restores the saved tuning without force, so the filter snaps to the
                        // restored mode's detected widths and AvailableModesChanged carries the
                        // new lists.
                        SetMode(TunedMode, TunedFilter, false);
                        _ModeFiltersDetected = true;
                    }
                }
            }
            Online = _Online;
            return URadioServer.Radio.Result.OK;
        }

        /// <summary>
        /// Translates an option into a level, flag, attenuator or antenna command and normalises
        /// Value in place, so the caller sees what was sent.
        /// </summary>
        public URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref byte Value)
        {
            byte CivSubCommand = 0x00;
            ECIVCommand Command = 0x00;
            byte FlagSubCommand = 0;
            switch (Option)
            {
                case URadioServer.Radio.ReceiverOptions.Volume:
                    Command = ECIVCommand.SetLevel;
                    CivSubCommand = 0x01;
                    this._Volume = Value; break;
                case URadioServer.Radio.ReceiverOptions.Squelch:
                    Command = ECIVCommand.SetLevel;
                    CivSubCommand = 0x03;
                    this._Squelch = Value; break;
                case URadioServer.Radio.ReceiverOptions.IfShift:
                    // IF shift is offered only when TransceiverCode is ICR8500; its value is not
                    // stored.
                    if (TransceiverCode != CIVAddress.ICR8500)
                        return URadioServer.Radio.Result.ERR_Func;
                    Command = ECIVCommand.SetLevel;
                    CivSubCommand = 0x04; break;
                case URadioServer.Radio.ReceiverOptions.Attenuator:
                    Command = ECIVCommand.SetAttenuator;
                    // Any nonzero attenuation becomes 32, sent as the single raw byte 0x20.
                    if (Value > 0) Value = 32;
                    break;
                case URadioServer.Radio.ReceiverOptions.NoiseBlanker:
                    Command = ECIVCommand.SetFlag;
                    // Values above 1 become 0. For ICR8500, Value 0 picks sub-command 0x20 and 1
                    // picks 0x21, with Value still appended; other models use sub-command 0x22
                    // with Value as data.
                    if (Value > 1) Value = 0;
                    if (TransceiverCode == CIVAddress.ICR8500) FlagSubCommand = Value == 0 ? (byte)0x20 : (byte)0x21;
                    else FlagSubCommand = 0x22;
                    break;
                case URadioServer.Radio.ReceiverOptions.AGC:
                    Command = ECIVCommand.SetFlag;
                    FlagSubCommand = 0x12;
                    // Any nonzero AGC value becomes 2, sent under flag sub-command 0x12.
                    if (Value > 0) Value = 2;
                    break;
                case URadioServer.Radio.ReceiverOptions.AntennaSwitch:
                    if (!_AntennaSwitch)
                        return URadioServer.Radio.Result.ERR_Func;
                    Command = ECIVCommand.SetAntenna;
                    if (Value > 1) Value = 0;
                    break;
                default: return URadioServer.Radio.Result.ERR_Func;
            }
            // Checked after the switch, so unsupported options report ERR_Func, and volume and
            // squelch stored above are kept while offline and resent by GetStatus on reconnect.
            if (!this._Online) return URadioServer.Radio.Result.ERR_Offline;
            // Flag commands carry sub-command and value, level commands go through SetLevel's BCD
            // encoding, and attenuator or antenna commands send Value alone.
            if (Command == ECIVCommand.SetFlag)
            {
                if (!SetCommand(Command, FlagSubCommand, Value)) return URadioServer.Radio.Result.ERR_Func;
            }
            else if (Command == ECIVCommand.SetLevel)
            {
                if (!SetLevel(CivSubCommand, Value)) return URadioServer.Radio.Result.ERR_Func;
            }
            else
            {
                if (!SetCommand(Command, Value)) return URadioServer.Radio.Result.ERR_Func;
            }
            return URadioServer.Radio.Result.OK;
        }

        /// <summary>
        /// Public tuning never forces: mode, filter and frequency are sent only when they differ
        /// from the last applied values.
        /// </summary>
        public URadioServer.Radio.Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            return SetTuningA(ref frequency, ref mode, ref filter, false);
        }

        /// <summary>
        /// By-value wrapper for callers that do not need the adjusted mode and filter.
        /// </summary>
        private URadioServer.Radio.Result SetMode(byte mode, byte filter, bool force)
        {
            return SetMode(ref mode, ref filter, force);
        }

        /// <summary>
        /// Maps this class's mode codes to CI-V mode bytes and snaps the filter to one of three
        /// CI-V widths. Without force, the requested width is first replaced by the nearest entry
        /// of AvailableFilters, and the earlier entry wins a tie; for example, 20 against {6,15,50}
        /// gives 15. Then a width up to 12 sends 0x03 and stores 6, up to 30 sends 0x02 and stores
        /// 15, and anything above sends 0x01 and stores 50. The ref arguments are updated even when
        /// the radio refuses and ERR_Range is returned.
        /// </summary>
        private URadioServer.Radio.Result SetMode(ref byte mode, ref byte filter, bool force)
        {
            // Use defaults if not specified.
            if (mode == 0) mode = this._Mode;
            if (filter == 0) filter = this._Filter;
            byte civmode = 0;
            switch (mode)
            {
                case 0x04: civmode = 0x00; break;
                case 0x05: civmode = 0x01; break;
                case 0x01: civmode = 0x02; break;
                case 0x06: civmode = 0x03; break;
                case 0x03: civmode = 0x05; break;
                case 0x02: civmode = 0x06; break;
                case 0x80: civmode = 0x04; break; // RTTY
                case 0x81: civmode = 0x07; break; // CW-R
                case 0x82: civmode = 0x08; break; // RTTY-R
                case 0x83: civmode = 0x0B; break; // S-AM
                case 0x84: civmode = 0x0C; break; // PSK
                case 0x85: civmode = 0x17; break; // D-STAR
                default:
                    mode = 0x01; // Use AM if unknown
                    civmode = 0x02;
                    break;
            }
            if (_ModeFilters.ContainsKey(mode))
                AvailableFilters = _ModeFilters[mode];
            byte FoundFilter = 0;
            // Forced calls, used for probing, skip the nearest-width search so exactly the probed
            // width reaches the thresholds below.
            if (force)
                FoundFilter = filter;
            else
            {
                // If AvailableFilters is empty, FoundFilter stays 0 and the narrow width is used.
                foreach (byte ModeFilter in AvailableFilters)
                    if (FoundFilter == 0 || Math.Abs(filter - ModeFilter) < Math.Abs(filter - FoundFilter))
                        FoundFilter = ModeFilter;
            }
            byte civfilter = 0;
            if (FoundFilter <= 12)
            {
                civfilter = 0x03;
                filter = 0x06;
            }
            else if (FoundFilter <= 30)
            {
                civfilter = 0x02;
                filter = 0x0F;
            }
            else
            {
                civfilter = 0x01;
                filter = 0x32;
            }
            // The stored state and the AvailableModesChanged event change only after the radio
            // acknowledges.
            if (SetCommand(ECIVCommand.SetMode, civmode, civfilter))
            {
                this._Mode = mode;
                this._Filter = filter;
                if (_AvailableModesChanged != null)
                    _AvailableModesChanged(this, new URadioServer.Radio.AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
                return URadioServer.Radio.Result.OK;
            }
            return URadioServer.Radio.Result.ERR_Range;
        }

        /// <summary>
        /// Zero arguments keep the current values. With force, every part is resent; otherwise
        /// SetMode runs only on a mode or filter change, and the frequency is sent only when it
        /// differs. SetMode is called without force even here, so the filter still snaps to the
        /// mode's widths, and a SetMode failure returns before the frequency is touched.
        /// </summary>
        private URadioServer.Radio.Result SetTuningA(ref ulong frequency, ref byte mode, ref byte filter, bool force)
        {
            // Use default values if invalid
            if (frequency == 0) frequency = this._Frequency;
            if (mode == 0) mode = this._Mode;
            if (filter == 0) filter = this._Filter;
            // Retune if mode has changed
            if (force || (mode != this._Mode || filter != this._Filter))
            {
                URadioServer.Radio.Result SetModeResults = SetMode(ref mode, ref filter, false);
                if (SetModeResults != URadioServer.Radio.Result.OK)
                    return SetModeResults;
            }
            if (force || frequency != this._Frequency)
            {
                // Tune if frequency has changed
                string s = frequency.ToString("0000000000");
                if (SetCommand(ECIVCommand.SetFrequency,
                        byte.Parse(s.Substring(8, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(s.Substring(6, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)))
                    this._Frequency = frequency;
                else return URadioServer.Radio.Result.ERR_Range;
            }
            return URadioServer.Radio.Result.OK;
        }

        /// <summary>
        /// Encodes a level from 0 to 255 as two packed-BCD bytes after the sub-command: 45 becomes
        /// 00 45, and 128 becomes 01 28.
        /// </summary>
        private bool SetLevel(byte SubCommand, byte Value)
        {
            byte[] Arguments;
            if (Value < 100) Arguments = new byte[] { SubCommand, 0, byte.Parse(Value.ToString(), System.Globalization.NumberStyles.HexNumber) };
            else
            {
                string s = Value.ToString();
                Arguments = new byte[] {
                          SubCommand,
                          byte.Parse(s.Substring(0,1),System.Globalization.NumberStyles.HexNumber),
                          byte.Parse(s.Substring(1,2),System.Globalization.NumberStyles.HexNumber) 
                };
            }
            return SetCommand(ECIVCommand.SetLevel, Arguments);
        }

        /// <summary>
        /// Sends the command, then reads a six-byte reply whose byte at index 4 is the status. A
        /// wrong length or a read exception marks _CommError. A well-formed reply whose status is
        /// not 0xFB returns false without marking an error, which is how DetectModes_Check sees a
        /// refused mode.
        /// </summary>
        private bool SetCommand(ECIVCommand Command, params byte[] Arguments)
        {
            if (!SendCommand(Command, Arguments)) return false;
            byte[] Buffer = new byte[6];
            int rc;
            try
            {
                rc = readReply(Buffer);
            }
            catch
            {
                rc = 0;
            }
            if (rc != Buffer.Length)
            {
                _CommError = true;
                return false;
            }
            return Buffer[4] == 0xfb;
        }

        /// <summary>
        /// Builds uppercase two-digit hex for each byte, for log text; for example, {0xFE, 0x0A}
        /// gives "FE0A".
        /// </summary>
        private string ToHexString(byte[] data)
        {
            string result = "";
            foreach (byte x in data)
                result += x.ToString("X2");
            return result;
        }

        /// <summary>
        /// Sends a query, reads a reply of up to nine bytes and returns its data decoded from
        /// packed BCD, or 0 on any failure. With one data byte at index 6 (eight bytes in all),
        /// 0x45 gives 45; with two (nine bytes), 0x01 0x20 gives 120. A 0xFA status returns 0
        /// without marking a communication error; every other failure sets _CommError.
        /// </summary>
        private byte QueryCommand(ECIVCommand Command, params byte[] Arguments)
        {
            if (!SendCommand(Command, Arguments)) return 0;
            try
            {
                byte[] reply = new byte[9];
                int rc = readReply(reply);
                // Fewer than five bytes cannot hold the command byte checked below.
                if (rc < 5)
                {
                    if (!_WarningLogged)
                    {
                        URadioServer.Logger.LogA("Icom CI-V: Reply too short: " + rc);
                        _WarningLogged = true;
                    }
                    this._CommError = true;
                    // Throttle the logging
                    Thread.Sleep(1000);
                }
                else
                {
                    if (rc==6 && reply[4]==0xFA)
                    {
                        if (!_WarningLogged)
                        {
                            URadioServer.Logger.LogA("No good reply to request " + Command);
                            _WarningLogged = true;
                        }
                        return 0;
                    }
                    if (reply[4] != (byte)Command)
                    {
                        if (!_WarningLogged)
                        {
                            URadioServer.Logger.LogA("Icom CI-V: Command in reply does not match: " + ToHexString(reply));
                            _WarningLogged = true;
                        }
                        this._CommError = true;
                        // Throttle the logging
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        if (rc == 8)
                        {
                            _WarningLogged = false;
                            return byte.Parse(reply[6].ToString("x2"));
                        }
                        else if (rc == 9)
                        {
                            _WarningLogged = false;
                            return byte.Parse(reply[6].ToString("x2") + reply[7].ToString("x2"));
                        }
                        else
                        {
                            if (!_WarningLogged)
                            {
                                URadioServer.Logger.Log("Icom CI-V: Wrong size: " + rc + " " + ToHexString(reply));
                            }
                            _WarningLogged = true;
                            this._CommError = true;
                            // Throttle the logging
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (System.TimeoutException)
            {
                if (!_WarningLogged)
                {
                    URadioServer.Logger.Log("Operation timed out in QueryCommand()");
                    _WarningLogged = true;
                }
                this._CommError = true;
            }
            catch (System.Exception ex)
            {
                if (!_WarningLogged)
                {
                    URadioServer.Logger.Log("Exception in QueryCommand(): " + ex.Message);
                    _WarningLogged = true;
                }
                this._CommError = true;
            }
            return 0;
        }

        /// <summary>
        /// Suppresses repeat warnings after the first one; only a successful eight- or nine-byte
        /// query reply clears it.
        /// </summary>
        private bool _WarningLogged;

        private void readExact(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int recvd = COM.Read(buffer, offset, count);
                count -= recvd;
                offset += recvd;
            }
        }

        /// <summary>
        /// Reads single bytes until the 0xFD end marker and returns the count including it, or 0 if
        /// the buffer fills first; a silent port throws TimeoutException after ReadTimeout.
        /// </summary>
        private int readReply(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)COM.ReadByte();
                if (buffer[i] == 0xfd) return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Builds the frame, whose length is the argument count plus six, and reads the returned
        /// frame into the same buffer. The exchange succeeds only if that frame has the same length
        /// and command byte; otherwise, or on any exception, it sleeps one second, sets _CommError
        /// and returns false.
        /// </summary>
        private bool SendCommand(ECIVCommand Command, params byte[] Arguments)
        {
            // Prepare Command Structure
            byte[] Buffer = new byte[Arguments.Length + 0x06];
            Buffer[0] = 0xfe;
            Buffer[1] = 0xfe;
            Buffer[2] = (byte)this._RadioAddress;
            Buffer[3] = 0xe0;
            Buffer[4] = (byte)Command;
            Arguments.CopyTo(Buffer, 5);
            Buffer[Buffer.Length - 1] = 0xfd;

            int rc = 0;

            try
            {
                // Waits 50 ms and discards pending input, so leftover bytes from an earlier
                // exchange are not read as this reply; _CommError is cleared so each exchange
                // reports only its own errors.
                System.Threading.Thread.Sleep(50);
                COM.DiscardInBuffer();
                this._CommError = false;
                COM.Write(Buffer, 0, Buffer.Length);
                rc = readReply(Buffer);
            }
            catch (Exception)
            {
                if (!_WarningLogged)
                {
                    URadioServer.Logger.Log("Receive operation timed out in SendCommand()");
                    _WarningLogged = true;
                }
                Thread.Sleep(1000);
                this._CommError = true;
                return false;
            }
            if (rc != Buffer.Length)
            {
                if (!_CommError)
                    URadioServer.Logger.LogA("Icom CI-V: Communication error: Size does not equal buffer length (" + rc + " and " + Buffer.Length + ")");
                Thread.Sleep(1000);
                this._CommError = true;
                return false;
            }
            else if (Buffer[4] != (byte)Command)
            {
                if (!_CommError)
                    URadioServer.Logger.LogA("Icom CI-V: Communication error: echoed command does not match: " + ToHexString(Buffer));
                Thread.Sleep(1000);
                this._CommError = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Holds the result of the latest exchange; it is cleared at the start of each SendCommand
        /// and read by GetStatus after its query.
        /// </summary>
        private bool _CommError;

        /// <summary>
        /// Set after the first detection pass in GetStatus.
        /// </summary>
        private bool _ModeFiltersDetected;
        /// <summary>
        /// Detection level read in Open; 0 disables detection.
        /// </summary>
        private int _DetectModes;
        private bool _AntennaSwitch;


        
        /// <summary>
        /// Always ERR_Func, since this receiver offers no radio text.
        /// </summary>
        public URadioServer.Radio.Result ChangeRadioText()
        {
            return URadioServer.Radio.Result.ERR_Func;
        }

        /// <summary>
        /// Last values the radio acknowledged (for volume and squelch, the last requested); zero
        /// arguments to the tuning methods fall back to these, and GetStatus resends them when the
        /// radio comes back online.
        /// </summary>
        private bool _Online = false;
        private ulong _Frequency = 0;
        private byte _Mode = 0;
        private byte _Filter = 0;
        private byte _Volume = 0;
        private byte _Squelch = 0;
        /// <summary>
        /// Model used for per-model behaviour and CIV_CapHacks lookups; it may differ from the
        /// _RadioAddress written into frames.
        /// </summary>
        private CIVAddress TransceiverCode;

        /// <summary>
        /// Defaults from the constructors, shown in GetSettings and used by Open when a setting is
        /// missing.
        /// </summary>
        private CIVAddress _DefaultAddress;
        private int _DefaultBaudrate;
        private bool _DefaultDTR;

        public string RadioText
        {
            get { return null; }
        }
        #endregion

        /// <summary>
        /// Every mode code this class can translate, filled by InitKnownModes; detection probes
        /// only these.
        /// </summary>
        protected Dictionary<byte, string> KnownModes;
    }

    /// <summary>
    /// Variant with two relabelled modes, a shortcut in mode detection and fewer advertised
    /// options.
    /// </summary>
    class CIV_Perseus : CIV
    {
        protected override void InitKnownModes()
        {
            base.InitKnownModes();
            // The indexer replaces existing names, so codes 0x02 and 0x81 keep their CI-V mapping
            // in SetMode while showing new labels; 0x02 now shares the S-AM label with 0x83.
            KnownModes[0x02] = "S-AM";
            KnownModes[0x81] = "DRM";
        }

        protected override bool DetectModes_Check(byte Mode, byte Filter)
        {
            // AM with the narrow width is accepted without contacting the radio; other pairs fall
            // through to the base check.
            return (Mode == 0x01 && Filter == 0x06) || base.DetectModes_Check(Mode, Filter);
        }

        /// <summary>
        /// Runs the base first, then replaces the option list, so AGC and AntennaSwitch are never
        /// advertised; SetOption still acts on them, because _AntennaSwitch keeps the value
        /// Configure set.
        /// </summary>
        public override void Configure(URadioServer.ISettingsCollection Config)
        {
            base.Configure(Config);
            Capabilities.Options = new URadioServer.Radio.ReceiverOptions[] { URadioServer.Radio.ReceiverOptions.Volume, URadioServer.Radio.ReceiverOptions.Squelch, URadioServer.Radio.ReceiverOptions.Attenuator,
                                                                              URadioServer.Radio.ReceiverOptions.NoiseBlanker };
        }

        public CIV_Perseus() : base() { }
    }
}
