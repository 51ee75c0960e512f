/*
 * Controls a receiver over a serial port with short ASCII commands, each ended by a carriage
 * return. Configure sets up the port and closes it first if it is open. Open and Close open and
 * close that same port, so Configure must run before Open. SetTuning sends the frequency in MHz
 * and then a one-letter mode command. It remembers the last frequency and mode, so a caller can
 * pass 0 to keep either one. GetStatus sends "Y" and decodes the single reply byte into squelch
 * and signal. SetOption handles only the attenuator.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace Radio.Other
{
	public class AOR3000 : URadioServer.Radio.IReceiver, URadioServer.IPluginSettings
	{
        public URadioServer.UserSetting[] GetSettings()
        {
            // The port choices are the serial port names present when this is called; the baud
            // rate defaults to 4800 and is limited to 0–100000.
            return new URadioServer.UserSetting[] 
            { 
              URadioServer.UserSetting.NewSelectText("AOR.ComPort", System.IO.Ports.SerialPort.GetPortNames()),
              URadioServer.UserSetting.NewNumeric("AOR.BaudRate", 0, 100000, 4800), 
            };
        }

        byte[] _AvailableFilters;
        byte[] _AvailableModes;

        /// <summary>
        /// The last frequency (Hz) and mode sent, reused when SetTuning is called with 0; both are
        /// 0 until the first tuning.
        /// </summary>
        private ulong _frequency;
        private byte _mode;

        /// <summary>
        /// One SerialPort instance is reused across Configure, Open and Close.
        /// </summary>
        private SerialPort COM = new SerialPort();
        private URadioServer.Radio.ReceiverCapabilities _Capabilities;
        private int _CommErrors;

        #region Interface implemented stuff
        public AOR3000()
        {
            _Capabilities = new URadioServer.Radio.ReceiverCapabilities();
            Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(100000, 2036000000) };
            Capabilities.Modes.Clear(); Capabilities.Modes.Add(1, "AM"); Capabilities.Modes.Add(3, "NFM");
            Capabilities.Modes.Add(2, "WFM"); Capabilities.Modes.Add(4, "LSB"); Capabilities.Modes.Add(5, "USB"); Capabilities.Modes.Add(6, "CW");
            Capabilities.Filters.Clear(); Capabilities.Filters.Add(15, "AUTO");
            // The Capabilities indexer reports only these four options as supported for this
            // receiver.
            Capabilities.Options = new URadioServer.Radio.ReceiverOptions[] { URadioServer.Radio.ReceiverOptions.Frequency, URadioServer.Radio.ReceiverOptions.Mode, URadioServer.Radio.ReceiverOptions.Attenuator, URadioServer.Radio.ReceiverOptions.Signal };
            _AvailableFilters = new byte[] { 15 };
            _AvailableModes = new byte[] { 1, 2, 3, 4, 5, 6 };
        }

        public void Configure(URadioServer.ISettingsCollection Config)
        {
            // The port is closed first because SerialPort does not allow PortName to change while
            // it is open.
            if (COM.IsOpen) { COM.Close(); };

            COM.PortName = Config["AOR.ComPort"];
            // Int32.Parse throws FormatException if the stored baud rate is not a number.
            COM.BaudRate = Int32.Parse(Config.GetItem("AOR.BaudRate", "4800"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.RequestToSend;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 16;
            COM.WriteBufferSize = 128;
            COM.Encoding = Encoding.ASCII;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // WriteLine appends this carriage return to every command sent in SetTuning, GetStatus
            // and SetOption.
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

        public URadioServer.Radio.Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            System.Globalization.NumberFormatInfo numinfo = new System.Globalization.NumberFormatInfo();
            // A '.' decimal separator keeps the MHz value independent of the machine's locale.
            numinfo.NumberDecimalSeparator = ".";

            // A 0 argument keeps the previous value; before any tuning that previous frequency is
            // 0, which the clamp below raises to 100 kHz.
            if (frequency == 0) frequency = _frequency;
            if (mode == 0) mode = _mode;

            // Clamp to the advertised band; e.g. 145,500,000 Hz passes unchanged and is sent as
            // "145.5".
            if (frequency < 100000) frequency = 100000;
            if (frequency > 2036000000) frequency = 2036000000;
            
            COM.WriteLine(((double)frequency / 1000000).ToString(numinfo));
            switch ((URadioServer.Radio.EModulation)mode)
            {
                case URadioServer.Radio.EModulation.AM:
                    COM.WriteLine("A");
                    break;
                case URadioServer.Radio.EModulation.NFM:
                    COM.WriteLine("N");
                    break;
                case URadioServer.Radio.EModulation.WFM:
                    COM.WriteLine("W");
                    break;
                case URadioServer.Radio.EModulation.LSB:
                    COM.WriteLine("L");
                    break;
                case URadioServer.Radio.EModulation.USB:
                    COM.WriteLine("U");
                    break;
                case URadioServer.Radio.EModulation.CW:
                    COM.WriteLine("C");
                    break;
                default:
                    // Any unlisted mode is sent as AM, and the caller is told mode 1.
                    mode = 1;
                    COM.WriteLine("A");
                    break;
            }

            // Only the single AUTO filter exists, so any requested filter is replaced and reported
            // back as 15.
            filter = 15;
            _frequency = frequency;
            _mode = mode;

            return URadioServer.Radio.Result.OK;
        }

		public URadioServer.Radio.Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
            // Online stays false unless a reply byte is actually read. The method returns OK in
            // every case, so the outcome is carried by Online.
            Online = false;
            try
            {
                // Stale input is dropped so that the byte read next answers this "Y".
                COM.DiscardInBuffer();
                COM.WriteLine("Y");
                byte val = (byte)COM.ReadByte();
                // '%' means squelch closed; 'A' to 'P' mean squelch open with signal (val-'A')*16,
                // e.g. 'C' gives 32 and 'P' gives 240. Any other byte leaves squelch and signal as
                // they were but still counts as online.
                if (val == '%') { SquelchOpen = false; } else if (val >= 'A' && val <= 'P') { SquelchOpen = true; Signal = (byte)((val - 'A')*16); }
                Online = true;
            }
            catch (System.TimeoutException) { }
            catch (System.Exception ex)
            {
                URadioServer.Logger.LogA(ex);
                // Other errors are logged, and then the calling thread pauses 5 s before the next
                // poll.
                System.Threading.Thread.Sleep(5000);
            }
            return URadioServer.Radio.Result.OK;
		}

        public URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
			{
                case URadioServer.Radio.ReceiverOptions.Attenuator:
                    // 0 sends "T"; any other value sends "R" and is normalised to 1 for the
                    // caller.
                    if (Value == 0)
                    {
                        COM.WriteLine("T");
                    }
                    else
                    {
                        COM.WriteLine("R");
                        Value = 1;
                    }

                    break;
                default:
					return URadioServer.Radio.Result.ERR_Func;							
			}
			return URadioServer.Radio.Result.OK;
        }
        
        
        public byte[] AvailableFilters
        {
            get { return _AvailableFilters; }
        }

        public byte[] AvailableModes
        {
            get { return _AvailableModes; }
        }

        public event EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> AvailableModesChanged;

        public URadioServer.Radio.ReceiverCapabilities Capabilities
        {
            get { return _Capabilities; }
        }

        public URadioServer.Radio.Result ChangeRadioText()
        {
            return URadioServer.Radio.Result.ERR_Func;
        }

        public string RadioText
        {
            get { return null; }
        }

        public event EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> RadioTextChanged;

        #endregion
	}
}
