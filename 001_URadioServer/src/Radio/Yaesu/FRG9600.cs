/*
 * Controls the receiver over a write-only serial link: Configure stores the settings, and Open
 * reads the port and baud rate from them. SetTuning normalises its arguments and sends a mode
 * block and then a frequency block, each followed by a 100 ms pause, so a call takes at least 200
 * ms. Because nothing is read back, GetStatus cannot query the radio and reports fixed values.
 */
using System;
using System.IO.Ports;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Yaesu
{
	/// <summary>
	/// Yaesu FRG-9600. CAT blocks of 5 bytes, opcode first: 0x0A + 4 BCD bytes (frequency in 10 Hz, MSB first)
	/// sets the frequency; 0x10..0x17 selects the mode. The radio sends nothing back.
	/// </summary>
	public class FRG9600 : IReceiver, IPluginSettings
	{
		protected SerialPort COM;
		private ISettingsCollection _Configuration;
		/// <summary>
		/// These start at 0, so a first SetTuning with all-zero arguments clamps to 60 MHz and
		/// picks narrow AM.
		/// </summary>
		protected UInt64 _Frequency;
		protected Byte _Mode;
		protected Byte _Filter;

		public UserSetting[] GetSettings()
		{
			return new UserSetting[]{
				UserSetting.NewSelectText("Radio.Yaesu.CAT.BaudRate", new string[]{"4800"}),
				UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", System.IO.Ports.SerialPort.GetPortNames())
			};
		}

		public FRG9600()
		{
			Capabilities = new ReceiverCapabilities();
			Capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode };
			Capabilities.Bands = new[] { new FrequencyRange(60000000UL, 905000000UL) };
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, "AM");
			Capabilities.Modes.Add((byte)EModulation.NFM, "NFM");
			Capabilities.Modes.Add((byte)EModulation.WFM, "WFM");
			Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, "USB");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(6, "NARROW");
			Capabilities.Filters.Add(15, "WIDE");
			Capabilities.Filters.Add(230, "WFM");
			AvailableFilters = new byte[] { 6, 15, 230 };
			AvailableModes = new byte[] { (byte)EModulation.AM, (byte)EModulation.NFM, (byte)EModulation.WFM, (byte)EModulation.LSB, (byte)EModulation.USB };
		}

		public byte[] AvailableFilters { get; private set; }
		public byte[] AvailableModes { get; private set; }
		public ReceiverCapabilities Capabilities { get; private set; }

		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}

		public void Open()
		{
			COM = new SerialPort();
			COM.PortName = _Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
			// Only "4800" is offered as a choice, but any stored value that Int32.Parse accepts is
			// used.
			COM.BaudRate = Int32.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.BaudRate", "4800"));
			COM.DataBits = 8;
			COM.Handshake = Handshake.None;
			COM.Parity = Parity.None;
			// The link uses two stop bits.
			COM.StopBits = StopBits.Two;
			COM.WriteTimeout = 1000;
			COM.Open();
		}

		public void Close()
		{
			COM.Close();
		}

		public Result GetStatus(ref Boolean Online, ref Boolean SquelchOpen, ref byte Signal)
		{
			// The values are fixed: Online and SquelchOpen are always true and Signal is always 0.
			Online = true;
			SquelchOpen = true;
			Signal = 0;
			return Result.OK;
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			return Result.ERR_Func;
		}

		public Result SetTuning(ref UInt64 frequency, ref byte mode, ref byte filter)
		{
			if (frequency == 0) frequency = _Frequency;
			if (mode == 0) mode = _Mode;
			if (filter == 0) filter = _Filter;
			if (frequency < 60000000) frequency = 60000000;
			if (frequency > 905000000) frequency = 905000000;

			byte op;
			switch ((EModulation)mode)
			{
				// Except in AM, the filter is decided by the mode and the caller's filter is
				// overwritten.
				case EModulation.LSB: op = 0x10; filter = 6; break;
				case EModulation.USB: op = 0x11; filter = 6; break;
				case EModulation.NFM: op = 0x16; filter = 15; break;
				case EModulation.WFM: op = 0x17; filter = 230; break;
				default:
					mode = (byte)EModulation.AM;
					// In AM, a filter below 15 gives narrow (0x14, filter 6) and anything else
					// gives wide (0x15, filter 15); for example, 10 becomes 6 and 230 becomes 15.
					if (filter < 15) { op = 0x14; filter = 6; }
					else { op = 0x15; filter = 15; }
					break;
			}
			SendCommand(op, 0, 0, 0, 0);

			// This yields BCD because the decimal digits are re-read as hex. For example,
			// 145500000 Hz / 10 is "14550000", sent as 0x14 0x55 0x00 0x00. The 905 MHz limit
			// keeps the value within eight digits, and the units digit in Hz is dropped.
			string s = (frequency / 10).ToString("00000000");
			SendCommand(0x0A,
				byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));

			// The clamped and rewritten values are stored, so the next zero arguments reuse the
			// normalised tuning.
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;
			return Result.OK;
		}

		protected void SendCommand(Byte Op, Byte Arg0, Byte Arg1, Byte Arg2, Byte Arg3)
		{
			COM.Write(new[] { Op, Arg0, Arg1, Arg2, Arg3 }, 0, 5);
			// The pause spaces successive blocks, since the radio gives no acknowledgement to wait
			// for.
			System.Threading.Thread.Sleep(100);
		}

		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

		public Result ChangeRadioText()
		{
			return Result.ERR_Func;
		}

		public string RadioText
		{
			get { return null; }
		}

		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
	}
}
