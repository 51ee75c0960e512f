/*
 * Drives an AOR8600 receiver over one serial port, using commands that end in a carriage return.
 * Configure must run before Open, because it sets the port name, baud rate and framing; Open and
 * Close only open and close that port. SetTuning maps the shared mode and filter codes to a single
 * MD command, clamps the frequency and sends it with RF. It also reports the filters allowed for
 * the chosen mode through AvailableModesChanged. GetStatus polls with LM and counts failed polls
 * in _CommErrors, reporting the radio offline from the third one.
 */
using System;
using System.IO.Ports;
using System.Threading;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
    public class AOR8600 : IReceiver, IPluginSettings
    {
        /// <summary>
        /// Holds the filter codes usable with the current mode. SetTuning replaces the array on
        /// each mode change.
        /// </summary>
        private byte[] _AvailableFilters;
        private byte[] _AvailableModes;
        private ReceiverCapabilities _Capabilities;
        /// <summary>
        /// Counts failed status polls since the last LM reply that parsed; GetStatus resets it to 0
        /// on success.
        /// </summary>
        private int _CommErrors;

        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewSelectText("AOR.ComPort", SerialPort.GetPortNames()),
                UserSetting.NewNumeric("AOR.BaudRate", 0, 100000, 9600)
            };
        }

        /// <summary>
        /// The one port is created with the object and reused. Close does not dispose it, so
        /// Configure and Open can run again.
        /// </summary>
        private SerialPort COM = new SerialPort();

        public AOR8600()
        {
            _Capabilities = new ReceiverCapabilities();
            // These band limits are the same bounds SetTuning clamps to.
            Capabilities.Bands = new FrequencyRange[1] { new FrequencyRange(530000, 3000000000) };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(1, "AM");
            Capabilities.Modes.Add(3, "NFM");
            Capabilities.Modes.Add(2, "WFM");
            Capabilities.Modes.Add(4, "LSB");
            Capabilities.Modes.Add(5, "USB");
            Capabilities.Modes.Add(6, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(6, "NARROW");
            Capabilities.Filters.Add(15, "MEDIUM");
            Capabilities.Filters.Add(50, "WIDE");
            Capabilities.Options = new ReceiverOptions[6] {
                ReceiverOptions.Frequency, 
                ReceiverOptions.Filter, 
                ReceiverOptions.Mode, 
                ReceiverOptions.NoiseBlanker, 
                ReceiverOptions.Signal, 
                ReceiverOptions.Attenuator
            };
            // Only filter 15 is offered until SetTuning selects a mode.
            _AvailableFilters = new byte[] { 15 };
            _AvailableModes = new byte[] { 1, 2, 3, 4, 5, 6 };
        }

        public void Configure(ISettingsCollection Config)
        {
            // The port is closed first because SerialPort rejects a PortName change while it is
            // open.
            if (COM.IsOpen)
                COM.Close();
            COM.PortName = Config["AOR.ComPort"];
            // The baud rate falls back to "9600" when unset; a non-numeric value makes int.Parse
            // throw.
            COM.BaudRate = int.Parse(Config.GetItem("AOR.BaudRate", "9600"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.XOnXOff;
            COM.DtrEnable = true;
            COM.RtsEnable = true;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = System.Text.Encoding.UTF8;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // With "\r" as NewLine, every WriteLine command ends in a carriage return and ReadLine
            // returns the text up to the next one.
            COM.NewLine = "\r";
        }

        public void Open()
        {
            COM.Open();
        }

        public void Close()
        {
            COM.Close();
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            // Mode and filter are applied only when both are non-zero; otherwise only the
            // frequency can change.
            if (mode > 0 && filter > 0)
            {
                byte aor8600mode = 0;
                // Each branch normalises the caller's mode and filter and picks an MD value. For
                // example, AM with filter 6 sends MD8, AM with filter 50 sends MD7, and AM with
                // any other filter sends MD2.
                switch ((EModulation)mode)
                {
                    // WFM forces filter 50 and sends MD0, leaving mode as passed.
                    case EModulation.WFM:
                        _AvailableFilters = new byte[] { 50 };
                        filter = 50;
                        aor8600mode = 0;
                        break;
                    case EModulation.NFM:
                        mode = 3;
                        _AvailableFilters = new byte[] { 6, 15 };
                        switch (filter)
                        {
                            case 6:
                                aor8600mode = 6;
                                break;
                            default:
                                aor8600mode = 1;
                                break;
                        }
                        break;
                    case EModulation.AM:
                        _AvailableFilters = new byte[] { 6, 15, 50 };
                        mode = 1;
                        switch (filter)
                        {
                            case 6:
                                aor8600mode = 8;
                                break;
                            case 50:
                                aor8600mode = 7;
                                break;
                            default:
                                aor8600mode = 2;
                                break;
                        }
                        break;
                    case EModulation.USB:
                        _AvailableFilters = new byte[] { 15 };
                        filter = 15;
                        aor8600mode = 3;
                        break;
                    case EModulation.LSB:
                        _AvailableFilters = new byte[] { 15 };
                        filter = 15;
                        aor8600mode = 4;
                        break;
                    case EModulation.CW:
                        _AvailableFilters = new byte[] { 15 };
                        filter = 15;
                        aor8600mode = 5;
                        break;
                    // An unlisted mode falls back to mode 3 and filter 15 and sends MD1. The ref
                    // arguments are rewritten so the caller sees what was applied.
                    default:
                        mode = 3;
                        filter = 15;
                        _AvailableFilters = new byte[] { 6, 15, 50 };
                        aor8600mode = 1;
                        break;
                }
                // The event fires on every call that sets a mode, even if the filter list is
                // unchanged; _AvailableModes never changes.
                if (AvailableModesChanged != null)
                    AvailableModesChanged(this,new AvailableModesChangedEventArgs(_AvailableModes, _AvailableFilters));
                COM.WriteLine("MD" + aor8600mode.ToString());
                // Spaces each command 100 ms from the next.
                Thread.Sleep(100);
            }
            if (frequency > 0)
            {
                // Clamps to the band and writes the limit back through the ref, so 100000 becomes
                // 530000.
                if (frequency < 530000)
                {
                    frequency = 530000;
                }
                else if (frequency > 3000000000)
                {
                    frequency = 3000000000;
                }
                // The frequency is rounded down to a 50 Hz step and padded to ten digits:
                // 145012345 becomes 145012300 and is sent as RF0145012300. The ref value keeps the
                // unrounded number.
                COM.WriteLine("RF" + (frequency / 50 * 50).ToString("0000000000"));
                Thread.Sleep(100);
            }
            return Result.OK;
        }

        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            try
            {
                // A bare carriage return is written, and the input is discarded after 100 ms, so
                // ReadLine sees only the reply to LM.
                COM.WriteLine("");
                Thread.Sleep(100);
                COM.DiscardInBuffer();
                COM.WriteLine("LM");
                string response = COM.ReadLine();
                // A reply that starts with LM but has a length other than 5 or 6 leaves the
                // counter unchanged. The outputs keep their prior values whenever no form matches.
                if (response.StartsWith("LM"))
                {
                    // In the six-character form, index 2 is the squelch flag and three decimal
                    // digits follow: "LM 123" gives Signal 123 with squelch open. A value above
                    // 255 throws in byte.Parse and lands in the general catch.
                    if (response.Length == 6)
                    {
                        Signal = byte.Parse(response.Substring(3, 3));
                        SquelchOpen = response[2] == ' ';
                        _CommErrors = 0;
                    }
                    else if (response.Length == 5)
                    {
                        // In the five-character form, positions 2–3 are hex. For 8A, bit 0x80 is
                        // set, so squelch is open, and (0x0A) << 1 gives Signal 20.
                        Signal = byte.Parse(response.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        SquelchOpen = ((Signal & 0x80) != 0);
                        Signal = (byte)((Signal & 0x7F) << 1);
                        _CommErrors = 0;
                    }
                }
                else
                {
                    // A reply that does not start with LM counts as a failure.
                    _CommErrors++;
                }
            }
            catch (TimeoutException)
            {
                _CommErrors++;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and stall the poll for 5 seconds.
                _CommErrors++;
                URadioServer.Logger.LogA(ex);
                Thread.Sleep(5000);
            }
            // The radio counts as online while the counter is 0, 1 or 2.
            Online = _CommErrors < 3;
            return Result.OK;
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            // Only the noise blanker and the attenuator are handled. Any non-zero Value switches
            // the option on and is written back as 1.
            switch (Option)
            {
                case ReceiverOptions.NoiseBlanker:
                    if (Value == 0)
                        COM.WriteLine("NL0");
                    else
                    {
                        COM.WriteLine("NL1");
                        Value = 1;
                    }

                    break;

                case ReceiverOptions.Attenuator:

                    if (Value == 0)
                        COM.WriteLine("AT0");
                    else
                    {
                        COM.WriteLine("AT1");
                        Value = 1;
                    }

                    break;

                default:
                    return Result.ERR_Func;
            }

            return Result.OK;
        }

        public byte[] AvailableFilters
        {
            get { return _AvailableFilters; }
        }

        public byte[] AvailableModes
        {
            get { return _AvailableModes; }
        }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

        public ReceiverCapabilities Capabilities
        {
            get { return _Capabilities; }
        }

        /// <summary>
        /// Radio text is not supported: ChangeRadioText returns ERR_Func, RadioText is null, and
        /// RadioTextChanged is never raised here.
        /// </summary>
        public Result ChangeRadioText() { return Result.ERR_Func; }
        public string RadioText { get { return null; } }

        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
    }
}
