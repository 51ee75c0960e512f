using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Yaesu
{
    /// <summary>
    /// Yaesu FT-1000 MP class
    /// http://www.yaesu.com/upload_dir/47EE31F449164.pdf
    /// </summary>
    public class FT1000 : IReceiver, IPluginSettings
    {
        /// <summary>
        /// The SerialPort object used to communicate with the tranceiver.
        /// </summary>
        protected SerialPort COM;
        
        /// <summary>
        /// Opcodes used in the CAT system.
        /// </summary>
        protected enum ECatCommand : byte
        {
            Frequency = 0x0A, // 10
            OpMode = 0x0C, // 12
            ReadMeter = 0xF7, // 247
        }
        
        /// <summary>
        /// Returns a list of user accessible configuration settings.
        /// </summary>
        /// <returns></returns>
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewText("Radio.Yaesu.CAT.BaudRate", "57600"),
                UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", SerialPort.GetPortNames())
            };
        }
        
        /// <summary>
        /// Class constructor.
        /// </summary>
        public FT1000()
        {
            Capabilities = new ReceiverCapabilities();
            Capabilities.Options = new ReceiverOptions[] {
                ReceiverOptions.Filter,
                ReceiverOptions.Frequency,
                ReceiverOptions.Mode,
                ReceiverOptions.Signal
            };
            Capabilities.Bands = new FrequencyRange[] { 
                new FrequencyRange(100000, 512000000)
            };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(1, "AM");
            Capabilities.Modes.Add(3, "NFM");
            Capabilities.Modes.Add(4, "LSB");
            Capabilities.Modes.Add(5, "USB");
            Capabilities.Modes.Add(6, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(0x0F, "AUTO"); // Dynamic BW filter determined by mode
            AvailableFilters = new byte[] { 0x0F };
            AvailableModes = new byte[] { 1, 3, 4, 5, 6 };
        }

        /// <summary>
        /// Available Filters
        /// </summary>
        public byte[] AvailableFilters { get; private set; }
        
        /// <summary>
        /// Available Modes
        /// </summary>
        public byte[] AvailableModes { get; private set; }
        
        /// <summary>
        /// Receiver Capabilities
        /// </summary>
        public ReceiverCapabilities Capabilities { get; private set; }
        
        /// <summary>
        /// Settings collection object.
        /// </summary>
        private ISettingsCollection _Configuration;
        
        /// <summary>
        /// Configure (constructor is instantiate only)
        /// </summary>
        /// <param name="Config"></param>
        public void Configure(ISettingsCollection Config)
        {
            _Configuration = Config;
        }
        
        /// <summary>
        /// Opens the connection to the tranceiver.
        /// </summary>
        public void Open()
        {
            // A new port object is created on every Open. Settings are read from the stored
            // configuration at this point.
            COM = new SerialPort();
            if (COM.IsOpen) COM.Close();
            COM.PortName = _Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
            COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.BaudRate", "57600"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.None;
            COM.DtrEnable = true;
            COM.RtsEnable = true;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            // The encoding does not affect traffic here, since only Write(byte[]) and ReadByte are
            // used.
            COM.Encoding = Encoding.Default;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            
            COM.Open();
        }

        /// <summary>
        /// Closes the connection to the tranceiver.
        /// </summary>
        public void Close()
        {
            COM.Close();
        }
        
        /// <summary>
        /// The frequency is stored for the purpose of executing SetTuning
        /// commands that don't include a frequency parameter.
        /// </summary>
        protected ulong _Frequency;
        
        /// <summary>
        /// The mode is stored for the purpose of executing SetTuning
        /// commands that don't include a mode parameter.
        /// </summary>
        protected byte _Mode;
        
        /// <summary>
        /// The filter width is stored for the purpose of executing SetTuning
        /// commands that don't include a filter width parameter.
        /// </summary>
        protected byte _Filter;
        
        /// <summary>
        /// Holds whether or not the radio went "Online" last time GetStatus() was 
        /// called. This allows GetStatus to print exceptions and pause the server 
        /// thread only the first time the radio goes offline so it doesn't bombard 
        /// log files, console output and system performance.
        /// </summary>
        protected bool _Online;
        
        /// <summary>
        /// Retrieves the Online, SquelchOpen, and Signal information for the 
        /// currently selected receiver.
        /// </summary>
        /// <param name="Online">
        /// Return parameter which is set to true if the receiver is accessible, or false
        /// if the connection is down and information could not be retrieved.
        /// </param>
        /// <param name="SquelchOpen">
        /// Return parmater which is set to true if the receiver squelch is currently open, 
        /// or set to false if the squelch is closed.
        /// </param>
        /// <param name="Signal">
        /// Return parameter which is set to the current received signal level.
        /// </param>
        /// <returns>
        /// Returns result code indicating success or problem type.
        /// </returns>
        public virtual Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            try
            {
                // Bytes left from earlier replies are dropped so the byte read next belongs to
                // this request.
                COM.DiscardInBuffer();

                // Enter CAT System state and request meter data
                SendCommand(ECatCommand.ReadMeter);
                
                // Reads a single byte as the signal level. ReadByte throws TimeoutException if
                // nothing arrives within 1000 ms. Bytes after the first stay buffered until the
                // next call discards them.
                Signal = (byte)COM.ReadByte();
                
                Online = true;
                _Online = true;
                return Result.OK;
            }
            catch (Exception ex)
            {
                // Logs and pauses only on the first failure after being online, and never for
                // timeouts. _Online starts false, so failures before the first success are silent.
                if (_Online == true && (ex is TimeoutException) == false)
                {
                    Logger.LogA(ex);
                    Thread.Sleep(5000);
                }
                
                Online = false;
                _Online = false;
                return Result.ERR_Offline;
            }
        }

        /// <summary>
        /// This receiver doesn't feature software controlled options. 
        /// Any calls of this function will result in ERR_Func.
        /// </summary>
        /// <param name="Option"></param>
        /// <param name="Value"></param>
        /// <returns>Always returns Result.ERR_Func.</returns>
        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            return Result.ERR_Func;
        }
        
        /// <summary>
        /// Sets tuning on the tranceiver.
        /// </summary>
        /// <param name="frequency">
        /// If 0, sets tuning using the last supplied tuning parameter, else
        /// the desired frequency tuning expressed in Hz (e.g. 136975000)
        /// </param>
        /// <param name="mode">One of the radio mode values, as defined in the EModulation enumeration.</param>
        /// <param name="filter">Desired filter bandwidth specified in KHz</param>
        /// <returns>Result code indicating success or problem type.</returns>
        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            byte Mode = 0;
            string strFreq;

            // Zero arguments reuse the previous tuning. Before the first call these are 0, which
            // gives 100 kHz and AM.
            if (frequency == 0) frequency = _Frequency;
            if (mode == 0) mode = _Mode;
            if (filter == 0) filter = _Filter;

            if (frequency < 0.1E6) frequency = (ulong)0.1E6;
            if (frequency > 512E6) frequency = (ulong)512E6;

            // There is no separate WFM code, so WFM is sent and reported as NFM. Any unlisted
            // mode, including 0, becomes AM.
            switch (mode)
            {
                case (byte)EModulation.LSB: Mode = 0x00; break;
                case (byte)EModulation.USB: Mode = 0x01; break;
                case (byte)EModulation.AM: Mode = 0x04; break;
                case (byte)EModulation.CW: Mode = 0x02; break;
                case (byte)EModulation.WFM: case (byte)EModulation.NFM: Mode = 0x08; mode = (byte)EModulation.NFM; break;
                default: Mode = 0x04; mode = (byte)EModulation.AM; break;
            }
            
            // Only the mode-dependent AUTO filter exists, so the filter is always reported back as
            // 0x0F.
            filter = 0x0F;

            // Mode is sent before frequency, each followed by SendCommand's 100 ms pause.
            SendCommand(ECatCommand.OpMode, Mode);
            // The frequency becomes eight BCD digits in 10 Hz units, most significant pair first.
            // Each digit pair is parsed as hex so the byte holds those digits as nibbles. For
            // example, 136975000 Hz gives "13697500", which is sent as 0x13, 0x69, 0x75, 0x00. The
            // 512 MHz maximum still fits in eight digits.
            strFreq = (frequency / 10).ToString("00000000"); // Convert to 10Hz, @ X.XXXXXXXX GHz
            SendCommand(ECatCommand.Frequency, 
                byte.Parse(strFreq.Substring(0, 2), NumberStyles.HexNumber), 
                byte.Parse(strFreq.Substring(2, 2), NumberStyles.HexNumber),
                byte.Parse(strFreq.Substring(4, 2), NumberStyles.HexNumber),
                byte.Parse(strFreq.Substring(6, 2), NumberStyles.HexNumber));

            // Stores the unrounded Hz value. Only the part below 10 Hz is dropped in what the
            // radio receives.
            _Frequency = frequency;
            _Mode = mode;
            _Filter = filter;
            
            return Result.OK;
        }

        /// <summary>
        /// Sends 5 bytes to the tranceiver - 4 argument paramaters and a final command code.
        /// </summary>
        /// <param name="Command">Specifies the command to be sent to the tranceiver.</param>
        protected void SendCommand(ECatCommand Command)
        {
            SendCommand(Command, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends 5 bytes to the tranceiver - 4 argument paramaters and a final command code.
        /// </summary>
        /// <param name="Command">Specifies the command to be sent to the tranceiver.</param>
        /// <param name="Arg0">Specifies the first argument to the tranceiver.</param>
        protected void SendCommand(ECatCommand Command, byte Arg0)
        {
            SendCommand(Command, Arg0, 0, 0, 0);
        }

        /// <summary>
        /// Sends 5 bytes to the tranceiver - 4 argument paramaters and a final command code.
        /// </summary>
        /// <param name="Command">Specifies the command to be sent to the tranceiver.</param>
        /// <param name="Arg0">Specifies the first argument to the tranceiver.</param>
        /// <param name="Arg1">Specifies the second argument to the tranceiver.</param>
        /// <param name="Arg2">Specifies the third argument to the tranceiver.</param>
        /// <param name="Arg3">Specifies the fourth argument to the tranceiver.</param>
        protected void SendCommand(ECatCommand Command, byte Arg0, byte Arg1, byte Arg2, byte Arg3)
        {
            // Frame order is the four arguments, then the opcode last. Unused arguments are zero.
            COM.Write(new byte[] { Arg0, Arg1, Arg2, Arg3, (byte)Command }, 0, 5);
            // A fixed 100 ms pause follows every frame, so each SetTuning takes at least 200 ms.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Event to fire when the available modes change.
        /// </summary>
        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        /// <summary>
        /// Alters the radio text on display.
        /// </summary>
        /// <returns>Result code indicating success or problem type.</returns>
        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }
        /// <summary>
        /// Text to be displayed by the receiver.
        /// </summary>
        public string RadioText
        {
            get { return null; }
        }
        /// <summary>
        /// Event to fire when RadioText changes.
        /// </summary>
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
    }
}
