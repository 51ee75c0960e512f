/*
 * Controls a receiver over a binary CAT link, where each command is five raw bytes: four arguments
 * followed by the opcode, written straight to the port's base stream. Configure sets all port
 * parameters and Open only opens the port, so Configure must come first. GetStatus also acts as a
 * keep-alive: while the last poll has failed, it sends the power-on command before each status
 * read, and wasOnline tracks the change. SetTuning packs mode and filter into argument bits and
 * encodes the frequency as four big-endian bytes.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Radio.Yaesu
{
	/// <summary>This implementation of the Yaesu VR-5000 
	/// only supports a single VFO and all AM filters and modulations. Supported changes are:
	/// * Frequency
	/// * Modulation
	/// * Filter 
	/// * Power ON/OFF</summary>
	public class VR5000 : URadioServer.IPluginSettings, URadioServer.Radio.IReceiver
	{
		/// <summary>
		/// Opcodes that SendCommand places in the fifth byte of each frame.
		/// </summary>
		protected enum ECatCommand : byte
		{
			//OPERATIONAL
			VR5000_ON = 0x00,       // [HIGH] Turns on VR-5000 power.
			VR5000_VFOB_OFF = 0x31, // [HIGH] Turns the VFO B off.
			VR5000_OFF = 0x80, 	  // [HIGH] Turns off VR-5000 power.
			//SET FUNCTION
			Frequency = 0x01,// [HIGH] Changes the current frequency (VFO mode only). 
			OpMode = 0x07,   // [HIGH] Changes the operating mode (except the memory modes). 
			//READ FUNCTIONS
			ReadRXStatus = 0xE7,// [LOW] Checks the squelch status and the signal meter indication.     
		}
		
		/// <summary>
		/// False until a status read succeeds. While it is false, GetStatus sends the power-on
		/// command first, and a timeout is logged only when this was true, so repeated failures are
		/// logged once.
		/// </summary>
		private bool wasOnline;
		
		public URadioServer.UserSetting[] GetSettings()
		{
			return new URadioServer.UserSetting[]{
			URadioServer.UserSetting.NewText("Radio.Yaesu.CAT.BaudRate", "4800"), 
			URadioServer.UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", System.IO.Ports.SerialPort.GetPortNames())
			};
		}
		
		protected SerialPort COM = new SerialPort();
		
		public VR5000()
		{
			Capabilities = new URadioServer.Radio.ReceiverCapabilities();
			Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(101500, 2599990000) };
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(3, "NARROW");
			Capabilities.Filters.Add(15, "MEDIUM");
			Capabilities.Filters.Add(230, "WIDE");
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add(1, "AM");
			Capabilities.Modes.Add(2, "WFM");
			Capabilities.Modes.Add(3, "NFM");
			Capabilities.Modes.Add(4, "LSB");
			Capabilities.Modes.Add(5, "USB");
			Capabilities.Modes.Add(6, "CW");

		}

		public void Configure(URadioServer.ISettingsCollection Config)
		{
			// The single-argument GetItem supplies no default; its value becomes the port name as
			// it stands.
			COM.PortName = Config.GetItem("Radio.Yaesu.CAT.ComPort");
			COM.BaudRate = Int32.Parse(Config.GetItem("Radio.Yaesu.CAT.BaudRate", "4800"));
			COM.DataBits = 8;
			// Uses two stop bits and turns DTR and RTS off, unlike the NRD classes.
			COM.StopBits = StopBits.Two;
			COM.Handshake = System.IO.Ports.Handshake.None;
			COM.DtrEnable = false;
			COM.RtsEnable = false;
			COM.Parity = System.IO.Ports.Parity.None;
			COM.ReadBufferSize = 256;
			COM.WriteBufferSize = 128;
			COM.Encoding = System.Text.Encoding.Default;
			COM.WriteTimeout = 1000;
			COM.ReadTimeout = 1000;
		}
		public void Open()
		{
			COM.Open();
		}
		public void Close()
		{
			// Close sends the power-off frame before closing, so it needs the port to be open.
			SendCommand(ECatCommand.VR5000_OFF);
			COM.Close();
		}

		public URadioServer.Radio.Result GetStatus(ref System.Boolean online, ref System.Boolean squelchOpen, ref System.Byte signal)
		{
			online = false;
			byte status;
			if (!wasOnline)
			{
				SendCommand(ECatCommand.VR5000_ON);
			}
			COM.DiscardInBuffer();
			SendCommand(ECatCommand.ReadRXStatus);
			try
			{
				// One status byte is expected; its low two bits are cleared to form the signal
				// value, so 0x8B gives 0x88. squelchOpen is never written.
				status = (byte)COM.ReadByte();
				signal = (byte)(status & 0xFC);
			}
			catch (TimeoutException)
			{
				online = false;
				if (wasOnline)
				{
					URadioServer.Logger.LogA("VR5000.GetStatus - Read operation timed out");
				}
				wasOnline = false;
				return URadioServer.Radio.Result.ERR_Offline;
			}
			online = true;
			wasOnline = true;
			return URadioServer.Radio.Result.OK;
		}
		/// <summary>
		/// The shorter overloads pad the missing arguments with zeros.
		/// </summary>
		protected void SendCommand(ECatCommand Command)
		{
			//Column: byte 1 | byte 2 | byte 3 | byte 4 | byte 5
			SendCommand(Command, 0x00, 0x00, 0x00, 0x00);
		}
		protected void SendCommand(ECatCommand Command, byte Arg0)
		{
			//Column: byte 1 | byte 2 | byte 3 | byte 4 | byte 5
			SendCommand(Command, Arg0, 0x00, 0x00, 0x00);
		}
		protected void SendCommand(ECatCommand Command, byte Arg0, byte Arg1)
		{
			SendCommand(Command, Arg0, Arg1, 0x00, 0x00);
		}

		protected void SendCommand(ECatCommand Command, byte Arg0, byte Arg1, byte Arg2, byte Arg3)
		{
			//Column: byte 1 | byte 2 | byte 3 | byte 4 | byte 5
			COM.BaseStream.WriteByte(Arg0);
			COM.BaseStream.WriteByte(Arg1);
			COM.BaseStream.WriteByte(Arg2);
			COM.BaseStream.WriteByte(Arg3);
			// The opcode goes out last, after the four argument bytes. The 200 ms pause follows
			// every frame, so each call blocks for at least that long.
			COM.BaseStream.WriteByte((byte)Command);
			Thread.Sleep(200);
		}

		public URadioServer.Radio.Result SetTuning(ref System.UInt64 Frequency, ref System.Byte Modulation, ref System.Byte Filter)
		{
			// The second argument byte defaults to 0x03; only NFM and WFM replace it.
			byte arg1 = 0x03;
			// A zero Modulation skips the mode frame. Filter only matters for AM and is neither
			// changed nor stored.
			if (Modulation != 0)
			{
				byte arg0;
				switch ((URadioServer.Radio.EModulation)Modulation)
				{
					case URadioServer.Radio.EModulation.LSB:
						arg0 = 0b00000000;
						break;
					case URadioServer.Radio.EModulation.USB:
						arg0 = 0b00000001;
						break;
					case URadioServer.Radio.EModulation.CW:
						arg0 = 0b00000010;
						break;
					case URadioServer.Radio.EModulation.AM:
						// AM picks one of three bit patterns by filter: below 15, 15 to 229, or
						// 230 and above.
						if (Filter < 15)
						{
							arg0 = 0b10000100;
						}
						else if (Filter < 230)
						{
							arg0 = 0b00000100;
						}
						else
						{
							arg0 = 0b01000100;
						}
						break;
					case URadioServer.Radio.EModulation.NFM:
						arg0= 0b10001000;
						arg1 = 0x43;
						break;
					case URadioServer.Radio.EModulation.WFM:
						arg0 = 0b01001000;
						arg1 = 0x04;
						break;
					default:
						return URadioServer.Radio.Result.ERR_Range;
				}
				SendCommand(ECatCommand.OpMode, arg0, arg1);
			}
			// A zero Frequency skips retuning. The mode frame has already gone out, so an
			// out-of-range frequency still changes the mode.
			if (Frequency != 0)
			{
				if (Frequency < 101500 || Frequency > 2599990000)
				{
					return URadioServer.Radio.Result.ERR_Range;
				}
				// Takes a tenth of the input as eight hex digits split into four bytes, most
				// significant first: 145500000 gives 14550000 = 00de03f0, sent as 0x00, 0xDE,
				// 0x03, 0xF0.
				string hexVal = (Frequency / 10).ToString("x8");
				SendCommand(ECatCommand.Frequency,
				Byte.Parse(hexVal.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
				Byte.Parse(hexVal.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
				Byte.Parse(hexVal.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
				Byte.Parse(hexVal.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));
			}
			return URadioServer.Radio.Result.OK;
		}

		public URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref System.Byte Value)
		{
			return URadioServer.Radio.Result.ERR_Func;
		}
		
		public System.Byte[] AvailableFilters
		{
			// Returns a new array on each read; the values match the Filters keys set in the
			// constructor.
			get { return new byte[3] { 3, 15, 230 }; }
		}
		
		public System.Byte[] AvailableModes
		{
			get { return new byte[6] { 1, 2, 3, 4, 5, 6 }; }
		}
		
		public URadioServer.Radio.ReceiverCapabilities Capabilities
		{
			get;
			set;
		}

		/// <summary>
		/// Subscriptions are accepted and dropped, so this event never reaches any handler.
		/// </summary>
		event EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> URadioServer.Radio.IReceiver.AvailableModesChanged
		{
			add
			{
			}
			remove
			{
			}
		}
		event EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> URadioServer.Radio.IReceiver.RadioTextChanged
		{
			add
			{
			}
			remove
			{
			}
		}
		public URadioServer.Radio.Result ChangeRadioText()
		{
			return URadioServer.Radio.Result.ERR_Func;
		}

		public String RadioText
		{
			get { return null; }
		}
	}
}
