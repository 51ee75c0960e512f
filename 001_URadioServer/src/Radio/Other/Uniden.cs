/*
 * Drives a receiver over a serial port using short ASCII commands that end in a carriage return,
 * each answered by one reply line. Configure must supply the settings before Open builds and opens
 * the port. After that, GetStatus, SetOption and SetTuning each write a command and read the
 * reply, treating any text other than the expected one as a failure. Tuning is held to three bands
 * by clamping and snapping the requested frequency, and the last accepted frequency and mode are
 * kept in fields.
 */
using System;
using System.Text;
using System.IO.Ports;
using URadioServer;
using URadioServer.Radio;
using System.Runtime.CompilerServices;
using Radio.Other;

namespace Radio.Other
{
    class Uniden : IReceiver, IPluginSettings
    {
        #region IReceiver events
        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
        #endregion

        #region Fields
        SerialPort _comPort;
        byte[] _availableModes;
        byte[] _availableFilters;
        ReceiverCapabilities _capabilities;
        ISettingsCollection _configuration;
        UInt64 _frequency;
        Byte _mode;
        bool _isOnline;
        #endregion

        /// <summary>
        /// Mode codes 1, 3, 2 and 6 are the keys reported in both Capabilities.Modes and
        /// AvailableModes. Filter 50 is the only filter and matches the value SetTuning always
        /// returns.
        /// </summary>
        public Uniden()
        {
            _capabilities = new ReceiverCapabilities();
            _capabilities.Options = new[] { ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.Attenuator, ReceiverOptions.Signal};
            Capabilities.Bands = new[] {
                    new FrequencyRange(25000000, 512000000),
                    new FrequencyRange(806000000, 960000000),
                    new FrequencyRange(1240000000, 1300000000)
            };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(1, "AM");
            Capabilities.Modes.Add(3, "FM");
            Capabilities.Modes.Add(2, "WFM");
            Capabilities.Modes.Add(6, "NFM");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(50, "Normal");
             _availableFilters = new byte[] { 50 };
             _availableModes = new byte[] { 1, 3, 2, 6 };
        }

        /// <summary>
        /// Offers the port names present on this machine and a baud rate from 0 to 100000, and Open
        /// reads these same keys.
        /// </summary>
        public UserSetting[] GetSettings()
        {
            return new[]
            {
                UserSetting.NewSelectText("Radio.Uniden.ComPort",SerialPort.GetPortNames() ) ,
                UserSetting.NewNumeric("Radio.Uniden.Baudrate", 0,100000)
            };
        }

        public byte[] AvailableFilters
        {
            get { return _availableFilters; }
        }

        public byte[] AvailableModes
        {
            get { return _availableModes; }
        }

        public ReceiverCapabilities Capabilities
        {
            get { return _capabilities; }
        }

        public void Configure(ISettingsCollection Config)
        {
            _configuration = Config;
        }

        public void Open()
        {
            _comPort = new SerialPort();
            if (_comPort.IsOpen) _comPort.Close();

            _comPort.PortName = _configuration.GetItem("Radio.Uniden.ComPort", "");
            // A missing baud setting defaults to 9600, while a non-numeric value makes int.Parse
            // throw before the port is opened.
            _comPort.BaudRate = int.Parse(_configuration.GetItem("Radio.Uniden.Baudrate", "9600"));
            _comPort.DataBits = 8;
            _comPort.Handshake = Handshake.None;
            _comPort.DtrEnable = true;
            _comPort.RtsEnable = true;
            _comPort.Parity = Parity.None;
            _comPort.ReadBufferSize = 256;
            _comPort.WriteBufferSize = 128;
            _comPort.Encoding = Encoding.ASCII;
            _comPort.StopBits = StopBits.One;
            _comPort.WriteTimeout = 1000;
            _comPort.ReadTimeout = 1000;
            _comPort.NewLine = "\r";
            _comPort.Open();
            _isOnline = true;
        }

        public void Close()
        {
            _comPort.Close();
            _comPort.Dispose();
        }

        /// <summary>
        /// Online stays false unless a valid reply arrives. _isOnline remembers the previous result
        /// so that a failure is logged only on the change from online to offline.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            Online = false;
            _comPort.DiscardInBuffer();
            _comPort.WriteLine("SG");
            try
            {
                var line = _comPort.ReadLine();
                // A valid reply starts with 'S' and carries the signal level in the next three
                // characters, so "S123" gives Signal 123.
                if (line.Length < 4 || line[0] != 'S')
                 {
                     if (_isOnline) Logger.LogA("Uniden.GetStatus - Wrong response received (" + line + ")");
                     _isOnline = false;
                     return Result.ERR_Offline; 
                 }
                Signal = byte.Parse(line.Substring(1,3));
                _isOnline = Online = true;
            }
            catch (TimeoutException)
            {
                if (_isOnline) Logger.LogA("Uniden.GetStatus - Read operation timed out");
                _isOnline = false;
                return Result.ERR_Offline;
            }
            return Result.OK;
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.Attenuator:
                    if (Value == 0)
                    {
                        _comPort.WriteLine("ATF");
                    }
                    else
                    {
                        // Any nonzero request is treated as on and reported back to the caller as
                        // 1.
                        Value = 1;
                        _comPort.WriteLine("ATN");
                    }
                    if (_comPort.ReadLine() == "OK") return Result.OK;
                    break;
            }
            // Options other than the attenuator return ERR_Func, as does any attenuator reply
            // other than OK.
            return Result.ERR_Func;
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            // A frequency or mode of zero leaves that setting unchanged.
            if (frequency != 0)
            {
                frequency = frequency / 100; //Hz to 100 Hz steps

                // Working in 100 Hz units, requests are clamped to 25 MHz at the bottom and 1300
                // MHz at the top. Requests inside the 512–806 MHz or 960–1240 MHz gaps snap to an
                // edge according to direction. For example, from a previous 500 MHz, asking for
                // 600 MHz gives 6000000, which is above 5000000, so it becomes 8060000 (806 MHz);
                // the same request from 900 MHz would give 512 MHz.
                if (frequency < 250000) frequency = 250000;
                if (frequency > 5120000 && frequency < 8060000)
                {
                    frequency = (frequency > _frequency / 100) ? 8060000 : (uint)(5120000);
                }
                if (frequency > 9600000 && frequency < 12400000)
                {
                    frequency = (frequency > _frequency / 100) ? 12400000 : (uint)(9600000);
                }
               
                if (frequency > 13000000) frequency = 13000000;
                // The value is zero-padded to eight digits, so 145.5 MHz is sent as "RF01455000".
                _comPort.WriteLine("RF" + frequency.ToString("00000000"));
                if (_comPort.ReadLine() != "OK") return Result.ERR_Range;
                _comPort.WriteLine("KEY04");
                if (_comPort.ReadLine() != "OK")
                {
                    return Result.ERR_Unknown;
                }
                // Only after both replies are OK is the frequency converted back to Hz, stored for
                // the next snap decision, and returned through the ref parameter.
                _frequency = frequency *= 100;
            }
            filter = 50;
            //No way to set filter width.

            if (mode != 0)
            {
                switch ((EModulation)mode)
                {
                    case EModulation.AM:
                        _comPort.WriteLine("RM AM");
                        break;
                    case EModulation.WFM:
                        _comPort.WriteLine("RM WFM");
                        break;
                    case EModulation.CW:
                        _comPort.WriteLine("RM NFM");
                        break;
                    // Any modulation without its own case is sent as FM and reported as mode 3,
                    // the FM code in Capabilities.Modes.
                    default:
                        _comPort.WriteLine("RM FM");
                        mode = 3; //Quick fix
                        break;
                }
                // _mode is updated only when the receiver accepts the command.
                if (_comPort.ReadLine() != "OK") return Result.ERR_Range;
                _mode = mode;
            }
            return Result.OK;
        }

        /// <summary>
        /// Radio text is not supported: the change always fails and the text is null.
        /// </summary>
        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        public string RadioText
        {
            get { return (null); }
        }
    }
}
