/*
 * Drives the receiver over a serial port. Configure only stores the settings, and Open reads the
 * port name from them and opens the port at 57600 baud with one-second timeouts, so Configure must
 * come before Open, and Open before GetStatus, SetTuning or Close. SetTuning fills zero arguments
 * from the last tuning, clamps and snaps them to what the radio supports, writes three commands
 * and then records the result. GetStatus polls the S-meter and maps it to 0..255.
 */
namespace Radio.Other
{
	using System;
	using URadioServer;
	using URadioServer.Radio;
	using System.IO.Ports;

	/// <summary>
	/// Ten-Tec RX-350. Binary commands ending in CR: "*A" + frequency in Hz (4 bytes, MSB first),
	/// "*M" + mode of VFO A and B ('0' AM, '1' USB, '2' LSB, '3' CW, '4' FM), "*W" + filter index,
	/// "?S" answered by 'S' + four hex digits (S-meter in 1/256 S-units) + CR.
	/// </summary>
	class RX350 : IReceiver, IPluginSettings
	{
		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		// filter code (bandwidth in kHz) -> index in the radio's filter table
		private static readonly byte[] _filterCodes = new byte[] { 1, 3, 6, 8 };
		/// <summary>
		/// Parallel to _filterCodes: the same position gives a filter's radio index. Both arrays
		/// must keep the same length, and the codes must stay ascending for the search in
		/// SetTuning.
		/// </summary>
		private static readonly byte[] _filterIndex = new byte[] { 24, 11, 1, 0 };

		private SerialPort _comPort;
		private ReceiverCapabilities _capabilities;
		private ISettingsCollection _configuration;
		private ulong _frequency;
		private byte _mode = (byte)EModulation.AM;
		private byte _filter = 6;

		public RX350()
		{
			_capabilities = new ReceiverCapabilities();
			_capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.Signal };
			_capabilities.Bands = new FrequencyRange[] { new FrequencyRange(100000, 30000000) };
			_capabilities.Modes.Clear();
			_capabilities.Modes.Add((byte)EModulation.AM, "AM");
			_capabilities.Modes.Add((byte)EModulation.NFM, "FM");
			_capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			_capabilities.Modes.Add((byte)EModulation.USB, "USB");
			_capabilities.Modes.Add((byte)EModulation.CW, "CW");
			_capabilities.Filters.Clear();
			_capabilities.Filters.Add(1, "1kHz");
			_capabilities.Filters.Add(3, "3kHz");
			_capabilities.Filters.Add(6, "6kHz");
			_capabilities.Filters.Add(8, "8kHz");
			AvailableFilters = _filterCodes;
			AvailableModes = new byte[] { (byte)EModulation.AM, (byte)EModulation.NFM, (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW };
		}

		public UserSetting[] GetSettings()
		{
			return new UserSetting[] { UserSetting.NewSelectText("Radio.ComPort", SerialPort.GetPortNames()) };
		}

		public Byte[] AvailableFilters { get; private set; }
		public Byte[] AvailableModes { get; private set; }
		public ReceiverCapabilities Capabilities { get { return _capabilities; } }

		public void Configure(ISettingsCollection Config)
		{
			_configuration = Config;
		}

		public void Open()
		{
			_comPort = new SerialPort();
			_comPort.PortName = _configuration.GetItem("Radio.ComPort", "");
			_comPort.BaudRate = 57600;
			_comPort.DataBits = 8;
			_comPort.Handshake = Handshake.None;
			_comPort.Parity = Parity.None;
			_comPort.StopBits = StopBits.One;
			_comPort.WriteTimeout = 1000;
			_comPort.ReadTimeout = 1000;
			_comPort.Open();
		}

		public void Close()
		{
			_comPort.Close();
			_comPort.Dispose();
		}

		/// <summary>
		/// The frame is always args.Length + 3 bytes: the two command characters, the arguments,
		/// then CR (13); sendCommand('*', 'W', 1) writes four bytes.
		/// </summary>
		private void sendCommand(char c0, char c1, params byte[] args)
		{
			byte[] cmd = new byte[args.Length + 3];
			cmd[0] = (byte)c0;
			cmd[1] = (byte)c1;
			args.CopyTo(cmd, 2);
			cmd[cmd.Length - 1] = 13;
			_comPort.Write(cmd, 0, cmd.Length);
		}

		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = false;
			try
			{
				// Stale bytes are dropped so that the first byte read is the start of the reply to
				// this query.
				_comPort.DiscardInBuffer();
				sendCommand('?', 'S');
				if (_comPort.ReadByte() != (int)'S')
					return Result.ERR_Offline;
				char[] hex = new char[4];
				for (int j = 0; j < hex.Length; j++)
					hex[j] = (char)_comPort.ReadByte();
				// The trailing CR is read and discarded.
				_comPort.ReadByte();
				// Example: "0780" is 1920, divided by 256 gives 7 (the half unit is dropped), and
				// 7 * 255 / 15 gives Signal 119; S15 and above reach the 255 cap.
				int units = Convert.ToInt32(new string(hex), 16) / 256;
				Signal = (byte)Math.Min(255, units * 255 / 15);
				SquelchOpen = true;
				Online = true;
				return Result.OK;
			}
			catch (TimeoutException)
			{
				return Result.ERR_Offline;
			}
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			return Result.ERR_Func;
		}

		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			// Zero means "keep the previous value". Before the first tuning these are 0, AM and 6,
			// so a zero frequency then clamps to 100000.
			if (frequency == 0) frequency = _frequency;
			if (mode == 0) mode = _mode;
			if (filter == 0) filter = _filter;
			if (frequency < 100000) frequency = 100000;
			if (frequency > 30000000) frequency = 30000000;

			char m;
			switch ((EModulation)mode)
			{
				case EModulation.USB: m = '1'; break;
				case EModulation.LSB: m = '2'; break;
				case EModulation.CW: m = '3'; break;
				case EModulation.NFM: m = '4'; break;
				// Any other mode, WFM included, is sent as AM, and mode is rewritten so the caller
				// learns what was set.
				default: m = '0'; mode = (byte)EModulation.AM; break;
			}
			int i = 0;
			while (i < _filterCodes.Length - 1 && _filterCodes[i] < filter) i++;
			filter = _filterCodes[i];

			// For example, 14200000 Hz is 0x00D8ACC0 and is sent as the bytes 00 D8 AC C0.
			sendCommand('*', 'A', (byte)(frequency >> 24), (byte)(frequency >> 16), (byte)(frequency >> 8), (byte)frequency);
			// The same mode character is sent for both VFO A and VFO B.
			sendCommand('*', 'M', (byte)m, (byte)m);
			sendCommand('*', 'W', _filterIndex[i]);

			// The state is stored only after all three writes succeed, so a write timeout leaves
			// the previous tuning as the fallback for zero arguments.
			_frequency = frequency;
			_mode = mode;
			_filter = filter;
			return Result.OK;
		}

		public Result ChangeRadioText() { return Result.ERR_Func; }
		public string RadioText { get { return null; } }
	}
}
