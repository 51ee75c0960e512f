/*
 * Controls a receiver through 5-byte binary frames: four argument bytes followed by a command
 * byte, with a 100 ms pause after every frame. Open sets up the serial port from settings and
 * sends CatOn first. SetTuning only sends: it turns mode and filter into one mode byte, encodes
 * the frequency as packed decimal, and stores what it sent, since nothing is read back. GetStatus
 * reports fixed values, and SetOption supports no option.
 */
using System;
using System.IO.Ports;
using URadioServer;
using URadioServer.Radio;
using EMode = URadioServer.Radio.EModulation;
using System.Text;
using System.Threading;

namespace Radio.Yaesu
{
	public class FRG8800 : IReceiver, IPluginSettings
	{
		#region fields

		protected SerialPort COM;

		private ISettingsCollection _Configuration;

		/// <summary>
		/// These hold the last values sent by SetTuning, which reuses them when given a zero
		/// argument. They start at 0.
		/// </summary>
		protected UInt64 _Frequency;

		protected Byte _Mode;

		protected Byte _Filter;

		protected Boolean _Online;
		#endregion
		#region Commands
		/// <summary>
		/// Each value is sent as the fifth byte of a frame.
		/// </summary>
		protected enum ECatCommand : byte
		{
			CatOn = 0,
			Frequency = 1,
			OpMode = 0x80,
			ReadRXStatus = 0xE7
		}
		#endregion

		#region IPluginSettings Members
		public UserSetting[] GetSettings()
		{
			return new UserSetting[]{
				UserSetting.NewSelectText("Radio.Yaesu.CAT.BaudRate", new string[]{"4800","9600","38400"}),
				UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", System.IO.Ports.SerialPort.GetPortNames())
			};
		}
		#endregion
		public FRG8800()
		{
			Capabilities = new ReceiverCapabilities();
			Capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode };

			// this device doesn't have a specific band layout
			Capabilities.Bands = new[]{ new FrequencyRange(100000UL, 512000000UL) };

			// remove wrong modes
			Capabilities.Modes.Clear();

			Capabilities.Modes.Add((byte)EMode.AM, "AM");
			Capabilities.Modes.Add((byte)EMode.FM, "NFM");
			
			Capabilities.Modes.Add((byte)EMode.LSB, "LSB");
			Capabilities.Modes.Add((byte)EMode.USB, "USB");
			Capabilities.Modes.Add((byte)EMode.CW, "CW");

			this.Capabilities.Filters.Clear();
			this.Capabilities.Filters.Add(6, "NARROW");
			this.Capabilities.Filters.Add(15, "WIDE");
			AvailableFilters = new byte[] { 6, 15 };
			AvailableModes = new byte[] { (byte)EMode.AM, (byte)EMode.FM, (byte)EMode.LSB, (byte)EMode.USB, (byte)EMode.CW };
		}
		#region IReceiver Interface


		#region fields
		public byte[] AvailableFilters
		{
			get;
			private set;
		}
		public byte[] AvailableModes
		{
			get;
			private set;
		}
		#endregion

		public ReceiverCapabilities Capabilities
		{
			get;
			private set;
		}

		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}

		public void Open()
		{
			this.COM = new SerialPort();

			// A missing port setting gives an empty name. A missing baud setting falls back to
			// 57600, and a value that is not a number makes Int32.Parse throw.
			COM.PortName = this._Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
			COM.BaudRate = Int32.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.BaudRate", "57600"));

			COM.DataBits = 8;
			COM.Handshake = Handshake.None;
			COM.DtrEnable = true;
			COM.RtsEnable = true;
			COM.Parity = Parity.None;
			COM.ReadBufferSize = 256;
			COM.WriteBufferSize = 128;
			COM.Encoding = Encoding.Default;
			COM.StopBits = StopBits.Two;
			COM.WriteTimeout = 1000;
			COM.ReadTimeout = 1000;

			COM.Open();

			SendCommand(ECatCommand.CatOn);
		}

		public void Close()
		{
			COM.Close();
		}

		/// <summary>
		/// Nothing is read from the radio, and a subclass can override this to return real status.
		/// </summary>
		public virtual Result GetStatus(ref Boolean Online, ref Boolean SquelchOpen, ref byte Signal)
		{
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
			Byte m = 0;
			String s = null;
			Byte[] ba;

			if (frequency == 0)
				frequency = _Frequency;

			if (mode == 0)
				mode = _Mode;

			if (filter == 0)
				filter = _Filter;

			#region frequency check

			if (frequency < 100000)
				frequency = 100000;
			if (frequency > 512000000)
				frequency = 512000000;

			#endregion
			#region mode and filter check
			// Maps the mode to the mode byte m and forces the filter. LSB and USB are always
			// narrow (6), and FM is always wide (15). A mode outside these five leaves m at 0 and
			// the mode unchanged.
			if (mode == (byte)EMode.LSB)
			{
				m = 1;
				filter = 6;	// fixed to narrow
			}
			else if (mode == (byte)EMode.USB)
			{
				m = 2;
				filter = 6;	// fixed to narrow
			}
			else if (mode == (byte)EMode.AM)
			{
				m = 0;
				// For AM, a filter below 15 selects narrow (m = 8, filter 6), a filter above 15
				// becomes 15, and exactly 15 stays wide with m = 0.
				if (filter < 15)	{ m |= 8;	filter = 6; }	// narrow
				if (filter > 15)	{ m |= 0;	filter = 15; }	// wide
			}
			else if (mode == (byte)EMode.CW)
			{
				m = 3;
				// For CW, narrow gives m = 3|8|3 = 11, and wide keeps m = 3.
				if (filter < 15)	{ m |= 8|3;	filter = 6; }	// narrow
				if (filter > 15)	{ m |= 0|3;	filter = 15; }	// wide
			}
			else if (mode == (byte)EMode.FM)
			{
				m = 12;
				filter = 15;	// wide fixed
			}
			#endregion

			// The mode frame goes out before the frequency frame, with zeros filling the three
			// unused argument slots.
			SendCommand(ECatCommand.OpMode, 0, 0, 0, m);
			// Packed-decimal encoding in units of 10 Hz. Example: 14,250,000 Hz becomes 1,425,000,
			// padded to "01425000". Parsing each digit pair as hex then gives 0x00, 0x50, 0x42 and
			// 0x01, with the least significant pair first.
			s = (frequency / 10).ToString("00000000");

			ba = new byte[]{
				byte.Parse(s.Substring(6, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber)
			};

			SendCommand(ECatCommand.Frequency, ba[0], ba[1], ba[2], ba[3]);

			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;

			return Result.OK;
		}

		protected void SendCommand(ECatCommand Command)
		{
			SendCommand(Command, 0, 0, 0, 0);
		}

		protected void SendCommand(ECatCommand Command, Byte Arg0, Byte Arg1, Byte Arg2, Byte Arg3)
		{
			// The sleep paces consecutive frames, so each SetTuning call takes at least 200 ms.
			COM.Write(new[] { Arg0, Arg1, Arg2, Arg3, (byte)Command }, 0, 5);
			System.Threading.Thread.Sleep(100);
		}
		#endregion

		#region IReceiver Members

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

		#endregion
	}
}
