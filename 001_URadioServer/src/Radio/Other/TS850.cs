/*
 * Drives a TS850 over a serial port at a fixed 4800 baud, using semicolon-terminated commands.
 * Configure stores the settings. Open reads only the port name from them, so Configure must be
 * called first. SetTuning keeps the last frequency, mode and filter in fields and fills zero
 * arguments from them. It sends mode and filter commands, or a frequency command, only when they
 * differ from what was last applied. GetStatus reads the S-meter with SM, and _isOnline limits
 * logging to the first failure after a good poll.
 */
using System;
using System.IO.Ports;
using System.Threading;
using URadioServer;
using URadioServer.Radio;
namespace Radio.Other
{
    class TS850 : IReceiver, IPluginSettings
    {
        public TS850()
        {
            _Capabilities = new ReceiverCapabilities();
            _Capabilities.Options = new ReceiverOptions[8] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode,
                                                                   ReceiverOptions.AGC, ReceiverOptions.Attenuator,
                                                                   ReceiverOptions.NoiseBlanker, ReceiverOptions.Signal, ReceiverOptions.Squelch };
            // Band limits of 30 kHz to 60 MHz match the clamp in SetTuning.
            Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(30000UL, 60000000UL) };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(1, "AM");
            Capabilities.Modes.Add(3, "FM");
            Capabilities.Modes.Add(4, "LSB");
            Capabilities.Modes.Add(5, "USB");
            Capabilities.Modes.Add(6, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(6, "Narrow");
            Capabilities.Filters.Add(230, "Wide");
            // Filter codes 6 and 230 are the only two that SetTuning produces.
            _AvailableFilters = new byte[] { 6, 230 };
            _AvailableModes = new byte[] { 1, 3, 4, 5, 6 };
        }
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] { UserSetting.NewSelectText("Radio.Other.TS850.ComPort", SerialPort.GetPortNames()) };
        }

        public byte[] AvailableFilters
        {
            get { return _AvailableFilters; }
        }

        public byte[] AvailableModes
        {
            get { return _AvailableModes; }
        }


        public ReceiverCapabilities Capabilities
        {
            get { return _Capabilities; }
        }

        public void Configure(ISettingsCollection Config)
        {
            _Configuration = Config;

        }

        public void Open()
        {
            COM = new SerialPort();
            if (COM.IsOpen)
                COM.Close();
            COM.PortName = _Configuration.GetItem("Radio.Other.TS850.ComPort", "");
            // The baud rate is fixed; GetSettings offers only the port.
            COM.BaudRate = 4800;
            COM.DataBits = 8;
            COM.Handshake = Handshake.RequestToSend;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = System.Text.Encoding.ASCII; ;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // With ";" as NewLine, each WriteLine ends the command with a semicolon, and ReadLine
            // reads up to the next one.
            COM.NewLine = ";";
            COM.Open();
            _isOnline = true;
        }

        public void Close()
        {
            COM.Close();
            COM.Dispose();
        }

        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            Online = false;
            // Old input is dropped so that the line read next answers SM. A write timeout reports
            // offline after a 500 ms pause.
            COM.DiscardInBuffer();
            try
            {
                COM.WriteLine("SM");
            }
            catch (System.TimeoutException)
            {
                if (_isOnline)
                    URadioServer.Logger.LogA("TS850.GetStatus - Write operation timed outp");
                Thread.Sleep(500);
                _isOnline = false;
                return Result.ERR_Offline;
            }
            string Response;
            int SValue;


            try
            {
                Response = COM.ReadLine();
                if (Response.StartsWith("SM"))
                {
                    // "SM" is followed by four digits: "SM0010" gives Online true and Signal 130.
                    // SValue*13 is capped at 255, so readings of 20 or more give 255. If the
                    // digits fail to parse, SValue is 0, Signal is 0 and Online is false, yet the
                    // call still returns OK.
                    Online = int.TryParse(Response.Substring(2, 4), out SValue);
                    Signal = (byte)System.Math.Min(255, SValue * 13);
                    // SquelchOpen is always reported as true.
                    SquelchOpen = true;
                    _isOnline = Online;
                    return Result.OK;
                }
                else if (Response.StartsWith("IF"))
                {
                    // An IF reply reports offline without logging or changing _isOnline.
                    return Result.ERR_Offline;
                }
                else
                {
                    // Any other reply is logged once, marks the radio offline and pauses 250 ms.
                    if (_isOnline)
                        URadioServer.Logger.LogA("TS850.GetStatus - Got invalid response: " + Response);
                    _isOnline = false;
                    Thread.Sleep(250);
                    return Result.ERR_Offline;
                }
            }
            catch (TimeoutException)
            {
                if (_isOnline)
                    URadioServer.Logger.LogA("TS850.GetStatus - Read operation timed out");
                Thread.Sleep(500);
                _isOnline = false;
                return Result.ERR_Offline;
            }
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.AGC:
                    // Only AGC is handled. Values above 1 become 3 and are written back, so 5
                    // sends "RM3".
                    if (Value > 1)
                        Value = 3;
                    COM.WriteLine("RM" + Value.ToString());
                    break;

                default: return Result.ERR_Func;
            }
            return Result.OK;
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {

            // Zero arguments reuse the last values. On the first call all fields are 0, so
            // frequency 0 is clamped to 30000.
            if (frequency == 0) frequency = _Frequency;
            if (mode == 0) mode = _Mode;
            if (filter == 0) filter = _Filter;

            if (frequency < 30000)
                frequency = 30000;
            else if (frequency > 60000000)
                frequency = 60000000;

            // The filter collapses to two codes: below 15 gives 6, otherwise 230, so 15 becomes
            // 230.
            if (filter < 15)
                filter = 6;
            else
                filter = 230;

            if (mode != _Mode || filter != _Filter)
            {
                // Each mode sends MD, waits 25 ms, then sends FL. CW and the default branch choose
                // FL by the narrow or wide filter.
                switch ((EModulation)mode)
                {
                    case EModulation.LSB:
                        COM.WriteLine("MD1");
                        Thread.Sleep(25);
                        COM.WriteLine("FL007007");
                        break;
                    case EModulation.USB:
                        COM.WriteLine("MD2");
                        Thread.Sleep(25);
                        COM.WriteLine("FL007007");
                        break;
                    case EModulation.CW:
                        COM.WriteLine("MD3");
                        Thread.Sleep(25);
                        if (filter < 15)
                            COM.WriteLine("FL010010");
                        else
                            COM.WriteLine("FL009009");
                        break;
                    case EModulation.AM:
                        COM.WriteLine("MD5");
                        Thread.Sleep(25);
                        COM.WriteLine("FL005005");
                        break;
                    default:
                        COM.WriteLine("MD4");
                        Thread.Sleep(25);
                        if (filter < 50)
                            COM.WriteLine("FL003003");
                        else
                            COM.WriteLine("FL002002");
                        // A mode not listed above sends MD4 and is stored as 3, so later calls
                        // compare against 3.
                        mode = 3;
                        break;
                }

                Thread.Sleep(25);
            }

            if (frequency != _Frequency)
            {
                // The frequency is sent in Hz as eleven digits: 7055000 becomes "FA00007055000".
                COM.WriteLine("FA" + frequency.ToString("00000000000"));
                Thread.Sleep(25);
            }

            // The fields are updated even when nothing was sent.
            _Frequency = frequency;
            _Mode = mode;
            _Filter = filter;

            return Result.OK;
        }

        public Result ChangeRadioText() { return Result.ERR_Func; }
        public string RadioText { get { return null; } }
        public event System.EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        public event System.EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

        SerialPort COM;
        byte[] _AvailableModes;
        byte[] _AvailableFilters;
        ReceiverCapabilities _Capabilities;
        ISettingsCollection _Configuration;
        /// <summary>
        /// All fields start at 0, so the first SetTuning always sends the mode, filter and
        /// frequency.
        /// </summary>
        ulong _Frequency = 0;
        byte _Mode = 0;
        byte _Filter = 0;
        bool _isOnline = false;

    }
}
