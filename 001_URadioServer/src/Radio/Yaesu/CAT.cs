/*
 * Controls a receiver over a serial port using five-byte frames: four argument bytes followed by
 * the command byte, with a 100 ms pause after each frame. SetTuning sends an operating-mode
 * command, a frequency command, or both. The frequency is packed as eight BCD digits in 10 Hz
 * units and checked against the bands set up in the constructor. GetStatus sends one status
 * request, reads one reply byte and counts consecutive timeouts, so only the first of a run is
 * logged. Radio text, options and mode-list events are not supported.
 */
using System;
using URadioServer;
using URadioServer.Radio;
using System.IO.Ports;
using System.Threading;

namespace Radio.Yaesu
{
    public class CAT : IPluginSettings, IReceiver
    {
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] { 
                UserSetting.NewText("Radio.Yaesu.CAT.BaudRate", "19200"),
                UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", SerialPort.GetPortNames())
            };
        }
        
        /// <summary>
        /// Whichever command is chosen goes into the fifth and last byte of every frame.
        /// </summary>
        protected enum ECatCommand : byte
        {
            VR5000_ON = 0x00,
            VR5000_VFOB_OFF = 0x31,
            VR5000_OFF = 0x80,
            Frequency = 0x01,
            OpMode = 0x07,
            ReadRXStatus = 0xE7
        }

        /// <summary>
        /// Counts consecutive GetStatus timeouts and is reset to 0 by any successful read.
        /// </summary>
        private int errorcount = 0;

        /// <summary>
        /// Handlers passed to add are discarded and this class never raises the event.
        /// </summary>
        event EventHandler<AvailableModesChangedEventArgs> IReceiver.AvailableModesChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The single filter 0xF is the "AUTO" entry in Capabilities.
        /// </summary>
        public byte[] AvailableFilters
        {
            get { return new byte[] { 0xF }; }
        }

        public byte[] AvailableModes
        {
            get { return new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }; }
        }

        public ReceiverCapabilities Capabilities { get; set; }

        event EventHandler<RadioTextChangedEventArgs> IReceiver.RadioTextChanged
        {
            add { }
            remove { }
        }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        public string RadioText { get { return null; } }

        protected SerialPort COM = new SerialPort();
        
        /// <summary>
        /// The bands are 100 kHz to 56 MHz, 76 to 108 MHz, 118 to 164 MHz and 420 to 470 MHz.
        /// SetTuning repeats these limits in its own check rather than reading Bands, so both
        /// places must be changed together.
        /// </summary>
        public CAT()
        {
            Capabilities = new ReceiverCapabilities();
            Capabilities.Bands = new FrequencyRange[]{
				new FrequencyRange(100000UL, 56000000UL),
				new FrequencyRange(76000000UL, 108000000UL),
				new FrequencyRange(118000000UL, 164000000UL),
				new FrequencyRange(420000000UL, 470000000UL)
			};
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(0xF, "AUTO");
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(0x1, "AM");
            Capabilities.Modes.Add(0x3, "FM");
            Capabilities.Modes.Add(0x4, "LSB");
            Capabilities.Modes.Add(0x5, "USB");
            Capabilities.Modes.Add(0x6, "CW");
        }

        
        /// <summary>
        /// If the port key is missing, the first system port is used, and an empty port list throws
        /// IndexOutOfRangeException. The baud rate falls back to 4800 when its key is absent, while
        /// GetSettings offers 19200 as the form default; a non-numeric value makes Int32.Parse
        /// throw. Run this while the port is closed, because SerialPort rejects a PortName change
        /// on an open port.
        /// </summary>
        public void Configure(ISettingsCollection Config)
        {
            COM.PortName = Config.Contains("Radio.Yaesu.CAT.ComPort") ? Config["Radio.Yaesu.CAT.ComPort"] : SerialPort.GetPortNames()[0];
            COM.BaudRate = Int32.Parse(Config.GetItem("Radio.Yaesu.CAT.BaudRate", "4800"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.None;
            COM.DtrEnable = true;
            COM.RtsEnable = true;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = System.Text.Encoding.Default;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
        }
        public void Open()
        {
            COM.Open();
        }
        public void Close()
        {
            COM.Close();
        }

        /// <summary>
        /// The shorter overloads pad unused arguments with zero bytes.
        /// </summary>
        protected void SendCommand(ECatCommand Command)
        {
            SendCommand(Command, 0, 0, 0, 0);
        }
        protected void SendCommand(ECatCommand Command, byte Arg0)
        {
            SendCommand(Command, Arg0, 0, 0, 0);
        }
        /// <summary>
        /// Example: OpMode with argument 0x04 sends 04 00 00 00 07. Because the method is virtual,
        /// a derived class can replace the framing for all three overloads.
        /// </summary>
        protected virtual void SendCommand(ECatCommand Command, byte Arg0, byte Arg1, byte Arg2, byte Arg3)
        {
            byte[] Data = new byte[5] { Arg0, Arg1, Arg2, Arg3, (byte)Command };
            COM.Write(Data, 0, 5);
            Thread.Sleep(100);
        }
        /// <summary>
        /// A mode of 0 skips the mode command and a frequency of 0 skips the frequency command; the
        /// ref values are never changed. An unknown mode returns ERR_Range before anything is sent.
        /// An out-of-range frequency is rejected after any mode command has already gone out.
        /// </summary>
        public Result SetTuning(ref ulong Frequency, ref byte mode, ref byte filter)
        {
            if (mode != 0)
            {
                byte rMode;
                switch ((EModulation)mode)
                {
                    case EModulation.LSB: rMode = 0x00; break;
                    case EModulation.USB: rMode = 0x01; break;
                    case EModulation.AM: rMode = 0x04; break;
                    case EModulation.CW: rMode = 0x02; break;
                    case EModulation.WFM:
                    // WFM and NFM both map to the same command value 0x08.
                    case EModulation.NFM: rMode = 0x08; break;
                    default:
                        return Result.ERR_Range;
                }
                SendCommand(ECatCommand.OpMode, rMode);
            }
            if (Frequency != 0)
            {
                // The limits are inclusive: 56,000,000 Hz is accepted, while 60,000,000 Hz falls
                // in the gap and is rejected.
                if (Frequency < 100000
                    || Frequency > 470000000
                    || (Frequency > 56000000 && Frequency < 76000000)
                    || (Frequency > 108000000 && Frequency < 118000000)
                    || (Frequency > 164000000 && Frequency < 420000000))
                {
                    return Result.ERR_Range;
                }
                // Integer division to 10 Hz units drops the last digit, and each two-digit slice
                // is parsed as hex so the decimal digits become nibbles. Example: 145,500,000 Hz
                // gives "14550000" and bytes 0x14, 0x55, 0x00, 0x00. The 470 MHz limit keeps the
                // value within eight digits.
                String t = (Frequency / 10).ToString("00000000");
                SendCommand(
                    ECatCommand.Frequency,
                    byte.Parse(t.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(t.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(t.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(t.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));

            }
            return Result.OK;
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            return Result.ERR_Func;
        }

        /// <summary>
        /// Stale input is discarded so the byte read is the reply to this request. Only the high
        /// nibble is kept, so a reply of 0x9A reports 0x90. SquelchOpen is left as the caller
        /// passed it, and only TimeoutException is caught; other exceptions propagate.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            Online = false;
            COM.DiscardInBuffer();
            SendCommand(ECatCommand.ReadRXStatus);
            try
            {
                byte t = (byte)COM.ReadByte();
                Signal = (byte)(t & 0xF0);
                Online = true;
                errorcount = 0;
                return Result.OK;
            }
            catch (TimeoutException)
            {
                // Only the first timeout in a run of failures is logged, which avoids a log line
                // on every poll while the radio is off.
                if (errorcount == 0) Logger.Log("Yaesu.CAT.GetStatus: TimeoutException");
                errorcount++;
                Online = false;
                return Result.ERR_Offline;
            }
        }
    }
}
