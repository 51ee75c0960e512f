/*
 * Drives an RX340 receiver over a serial port, sending each command after an address line of the
 * form "$<address>". Configure only stores the settings. Open reads the port, baud rate and
 * address from them, so Configure must come first. SetTuning and SetOption translate shared codes
 * into short letter commands. _mode and _filter keep the last tuning, so a zero argument reuses
 * it. GetStatus polls with X, and _isOnline limits logging to the first failure after a good poll.
 */
using System;
using System.IO.Ports;
using URadioServer;
using URadioServer.Radio;
namespace Radio.Other
{
	class RX340 : IReceiver, IPluginSettings
	{
		public void Open()
		{
			// Open builds a new port each time and Close disposes it, so Close followed by Open
			// works.
			_comPort = new SerialPort();
			if (_comPort.IsOpen)
				_comPort.Close();
			_comPort.PortName = _configuration.GetItem("Radio.Other.RX340.ComPort", "");
			_comPort.BaudRate = int.Parse(_configuration.GetItem("Radio.Other.RX340.Baudrate", "38400"));
			// The address defaults to 1; a non-numeric baud rate or address throws from Parse.
			_address = byte.Parse(_configuration.GetItem("Radio.Other.RX340.Address", "1"));
			_comPort.DataBits = 8;
			_comPort.Handshake = Handshake.None;
			_comPort.DtrEnable = false;
			_comPort.RtsEnable = false;
			_comPort.Parity = Parity.None;
			_comPort.ReadBufferSize = 256;
			_comPort.WriteBufferSize = 128;
			_comPort.Encoding = System.Text.Encoding.ASCII; ;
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
		/// Each command goes out as two lines: with address 1, "X" is written as "$1\r" then "X\r".
		/// Stale input is discarded first, so the next ReadLine gets the reply.
		/// </summary>
		private void sendCommand(string command)
		{
			_comPort.DiscardInBuffer();
			_comPort.WriteLine("$" + _address.ToString());
			_comPort.WriteLine(command);
		}

		public UserSetting[] GetSettings()
		{
			// No defaults are given here; Open falls back to 38400 baud and address 1.
			return new UserSetting[3] {
                UserSetting.NewSelectText("Radio.Other.RX340.ComPort", SerialPort.GetPortNames()),
                UserSetting.NewNumeric("Radio.Other.RX340.Baudrate", 0, 100000),
                UserSetting.NewNumeric("Radio.Other.RX340.Address", 0, 128)
            };
		}
		public byte[] AvailableFilters { get { return _availableFilters; } }
		public byte[] AvailableModes { get { return _availableModes; } }
        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public ReceiverCapabilities Capabilities { get { return _capabilities; } }
		public void Configure(ISettingsCollection Config) { _configuration = Config; }

		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = false;
			sendCommand("X");
			try
			{
				var reply = _comPort.ReadLine();
				if (reply[0] != 'X')
				{
					if (_isOnline)
						URadioServer.Logger.LogA("RX340.GetStatus - Wrong response received (" + reply + ")");
					_isOnline = false;
					return Result.ERR_Offline;
				}
				// The meter reading after X is scaled from 0–150 to 0–255 and capped. For "X075",
				// 75*255/150 = 127.5, which truncates to 127. SquelchOpen is never set.
				Signal = (byte)Math.Min(255f, byte.Parse(reply.Substring(1))*255f/150f);
				Online = true;
				_isOnline = true;
				return Result.OK;
			}
			catch (TimeoutException)
			{
				if (_isOnline)
					URadioServer.Logger.LogA("RX340.GetStatus - Read operation timed out");
				_isOnline = false;
				return Result.ERR_Offline;
			}
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			switch (Option)
			{
                case ReceiverOptions.Squelch:
					// Squelch 0–255 is scaled to 0–150 and sent as three digits: 128 gives
					// round(75.29) = 75, sent as "Q075".
					sendCommand("Q" + Math.Min(150, Math.Round(Value * 150f / 255f)).ToString("000"));
					return Result.OK;
                case ReceiverOptions.NoiseBlanker:
					// The level is capped at 9, and the capped value is written back to the
					// caller.
					if (Value > 9) Value = 9;
					sendCommand("O" + Value.ToString());
					return Result.OK;
                case ReceiverOptions.AGC:
					// AGC 0 sends M3; any other value becomes 1 and sends M1.
					if (Value == 0)
					{ 
						sendCommand("M3");
					}
					else
					{
						Value = 1;
						sendCommand("M1");
					}
					return Result.OK;
                case ReceiverOptions.Attenuator:
					// Attenuator 0 sends K1; any other value becomes 1 and sends K3.
					if( Value == 0 )
					{
						sendCommand("K1");
					}
					else
					{
						Value = 1;
						sendCommand("K3");
					}
					return Result.OK;
                case ReceiverOptions.RfGain:
					// RF gain 0–255 maps to 0–120, so 255 sends "A120".
					sendCommand("A" + Math.Min(120, Math.Round(Value * 120f / 255f)).ToString("000"));
					return Result.OK;
                case ReceiverOptions.IfShift:
					return Result.ERR_Func;
				default:
					return Result.ERR_Func;
			}
		}

		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			if (frequency != 0)
			{
				// Only the 30 MHz upper limit is enforced. The value goes out in MHz with six
				// decimals, so 7055000 becomes "F07.055000".
				if (frequency > 30000000) frequency = 30000000;
				sendCommand("F" + (frequency / 1000000m).ToString("00.000000", System.Globalization.NumberFormatInfo.InvariantInfo));
			}
			if( (mode != 0) || (filter != 0) )
			{
				// A zero mode or filter reuses the last value applied. Both start at 0 before any
				// tuning.
				if (mode == 0) mode = _mode;
				if (filter == 0) filter = _filter;
				switch ((EModulation)mode)
				{
                    case EModulation.LSB:
						sendCommand("D6");
						break;
                    case EModulation.USB:
						sendCommand("D7");
						break;
                    case EModulation.CW:
						sendCommand("D3");
						break;
                    case EModulation.AM:
						sendCommand("D1");
						break;
                    case EModulation.WFM:
						sendCommand("D8");
						break;
					default:
						// A mode not listed above sends D2 and is recorded as mode 3.
						sendCommand("D2");
						mode = 3;
						break;
				}
                // The filter list is rebuilt and announced only when the mode differs from the
                // last one; mode 2 offers 50, 230 and 250.
                if (mode != _mode)
                {
                    if (mode == 2)
                        _availableFilters = new byte[] { 50, 230, 250 };
                    else
                        _availableFilters = new byte[] { 3, 6, 15, 50, 230, 250 };
                    if (AvailableModesChanged != null)
                        AvailableModesChanged(this, new AvailableModesChangedEventArgs(_availableModes, _availableFilters));
                }
                // With mode 2, filters below 50 are raised to 50, and filter 50 then sends I4.0
                // instead of I3.4.
                if (mode == 2 && filter < 50) filter = 50;
				switch (filter)
				{
					case 3:
						sendCommand("I0.5");
						break;
					case 6:
						sendCommand("I2.0");
						break;
					case 15:
						sendCommand("I2.6");
						break;
					case 50:
						if (mode == 2) sendCommand("I4.0");
						else sendCommand("I3.4");
						break;
                    case 250:
				        sendCommand("I16.0");
						break;
					case 230:
					default:
					    // Unknown filter codes, such as 100, become 230 and send I6.0.
					    filter = 230;
						sendCommand("I6.0");
						break;
				}
				// These are stored so that later zero arguments and mode-change checks use the
				// values just sent.
				_mode = mode;
				_filter = filter;
			}

            return Result.OK;
		}
        public Result ChangeRadioText() { return Result.ERR_Func; }
        public string RadioText { get { return null; } }
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		SerialPort _comPort;
		byte[] _availableModes;
		byte[] _availableFilters;
        ReceiverCapabilities _capabilities;
		ISettingsCollection _configuration;
		byte _mode;
		byte _filter;
		/// <summary>
		/// Open sets this to true, and GetStatus uses it to log only the first failure.
		/// </summary>
		bool _isOnline;
		byte _address;

        public RX340()
        {
            _capabilities = new ReceiverCapabilities();
			_capabilities.Options = new ReceiverOptions[9] { 
                ReceiverOptions.Filter, 
                ReceiverOptions.Frequency, 
                ReceiverOptions.Mode,
                ReceiverOptions.AGC, 
                ReceiverOptions.Attenuator,
                ReceiverOptions.NoiseBlanker, 
                ReceiverOptions.Signal, 
                ReceiverOptions.Squelch,
                ReceiverOptions.RfGain
            };
			// Band limits run from 1 Hz to 30 MHz.
			Capabilities.Bands = new FrequencyRange[1] { new FrequencyRange(1, 30000000) };
			Capabilities.Modes.Clear();
            Capabilities.Modes.Add((byte)EModulation.AM, "AM");
            Capabilities.Modes.Add((byte)EModulation.NFM, "FM");
            Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
            Capabilities.Modes.Add((byte)EModulation.USB, "USB");
            Capabilities.Modes.Add((byte)EModulation.CW, "CW");
            Capabilities.Modes.Add(2, "SAM");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(3, "0.5kHz");
			Capabilities.Filters.Add(6, "2.0kHz");
			Capabilities.Filters.Add(15, "2.6kHz");
			Capabilities.Filters.Add(50, "3.4kHz");
            Capabilities.Filters.Add(230, "6.0kHz");
			Capabilities.Filters.Add(250, "16kHz");
            _availableFilters = new byte[] { 3, 6, 15, 50, 230, 250 };
			_availableModes = new byte[] { (byte)EModulation.AM, (byte)EModulation.NFM, (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW, 2 };
		}
    }
}
