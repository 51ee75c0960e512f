/*
 * Controls a transceiver through its CAT serial interface at 4800 baud, 8 data bits and two stop
 * bits. Every command is five bytes, four parameters in reverse order followed by the opcode, with
 * a 100 ms pause after each. SetTuning fills zero arguments from the last accepted values, clamps
 * and maps them, raises AvailableModesChanged when the mode changes and sends the mode before the
 * frequency. GetStatus reads one meter byte and tracks whether the radio was online. Configure
 * must run before Open, which reads the port name from the stored settings.
 */
namespace Radio.Yaesu
{
	using System;
	using System.Net.Sockets;
	using System.Text;

	using URadioServer;
	using URadioServer.Radio;
	using System.IO.Ports;
	using System.Threading;

	/// <summary>
	/// Command set taken from the FT-840 operating manual.
	/// </summary>
	public class FT840 : IReceiver, IPluginSettings
	{
		protected SerialPort COM;
		private ISettingsCollection _Configuration;
		/// <summary>
		/// Opcodes sent as the last byte of each five-byte command.
		/// </summary>
		protected enum ECatCommand : byte
		{
			SetClarifier = 0x09,
			SetFrequency = 0x0A,
			SetMode = 0x0C,
			ReadMeter = 247
		}

		protected UInt64 _Frequency = 0;
		protected Byte _Mode = 0;
		protected Byte _Filter = 0;

		public FT840()
		{
			Capabilities = new ReceiverCapabilities();
			Capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.Signal, ReceiverOptions.NoiseBlanker };
			Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(100000ul, 30000000ul) };
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, "AM");
			Capabilities.Modes.Add((byte)EModulation.FM, "FM");
			Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, "USB");
			Capabilities.Modes.Add((byte)EModulation.CW, "CW");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add((byte)EFilters.narrow, "NARROW");
			Capabilities.Filters.Add((byte)EFilters.normal, "WIDE");
			AvailableFilters = new byte[] { (byte)EFilters.narrow, (byte)EFilters.normal };
			AvailableModes = new byte[] { (byte)EModulation.AM, (byte)EModulation.FM, (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW };
		}

		#region IReceiver Members

		public Byte[] AvailableFilters { get; private set; }
		public Byte[] AvailableModes { get; private set; }
		public ReceiverCapabilities Capabilities { get; private set; }
		public void Configure(ISettingsCollection Config)
		{
			this._Configuration = Config;
		}
		public void Open()
		{
			COM = new SerialPort();
			if (COM.IsOpen)
			{
				COM.Close();
			}
			COM.PortName = _Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
			COM.BaudRate = 4800;
			COM.DataBits = 8;
			COM.Handshake = Handshake.None;
			COM.Parity = Parity.None;
			COM.ReadBufferSize = 256;
			COM.WriteBufferSize = 128;
			COM.Encoding = System.Text.Encoding.Default;
			COM.StopBits = StopBits.Two;
			COM.WriteTimeout = 1000;
			COM.ReadTimeout = 1000;
			COM.Open();
		}
		public void Close()
		{
			COM.Close();
		}
		public virtual Result GetStatus(ref bool Online, ref bool SquelchOpen, ref Byte Signal)
		{
			try
			{
				COM.DiscardInBuffer();
				this.SendCommand(ECatCommand.ReadMeter, 0, 0, 0, 0);
				// The single meter reply byte is used directly as the 0..255 signal value.
				Signal = (byte)COM.ReadByte();
				Online = true;
				_Online = true;
				return Result.OK;
			}
			catch (Exception ex)
			{
				// Only the first non-timeout failure after being online is logged, followed by a
				// five-second pause; timeouts are never logged, and later failures while offline
				// return at once.
				if (_Online == true)
				{
					if (ex is TimeoutException)
					{
						//basically, the read timed out. This can be due to a connection reset, or usage of the hardware
						//Either way, let's not get too stressed out about it.
					}
					else
					{
						Logger.LogA(ex);
						Thread.Sleep(5000);
					}
				}
				Online = false;
				_Online = false;
				return Result.ERR_Offline;
			}
		}
		protected bool _Online = false;
		public Result SetOption(ReceiverOptions option, ref byte value)
		{
			switch (option)
			{
				case ReceiverOptions.NoiseBlanker:
					{
						// Any nonzero value is reduced to 1 and returned to the caller.
						if (value != 0)
						{
							value = 1;
						}
						this.SendCommand(ECatCommand.SetClarifier, value, 0, 0, 0);
						return Result.OK;
					}
				default:
					{
						return Result.ERR_Func;
					}
			}
		}
		public Result SetTuning(ref UInt64 frequency, ref Byte mode, ref Byte filter)
		{
			if (frequency == 0)
			{
				frequency = this._Frequency;
			}
			if (mode == 0)
			{
				mode = this._Mode;
			}
			if (filter == 0)
			{
				filter = this._Filter;
			}

			// Drops the last digit to a 10 Hz step, then clamps to 100 kHz..30 MHz, matching the
			// band in Capabilities.
			frequency = ((frequency / 10) * 10);
			if (frequency < 100000)
			{
				frequency = 100000;
			}
			if (frequency > 30000000)
			{
				frequency = 30000000;
			}
			Byte mdata = 0;
			
			switch (mode)
			{
				case (byte)EModulation.LSB: mdata = 0; break;
				case (byte)EModulation.USB: mdata = 1; break;
				// For CW and AM the filter picks between two codes, a filter value below 10
				// selecting the odd one. WFM is mapped to FM and any other mode to AM, and the
				// mapped mode is returned to the caller.
				case (byte)EModulation.CW: mdata = (Byte)(filter < 10 ? 3 : 2); break;
				case (byte)EModulation.AM: mdata = (byte)(filter < 10 ? 5 : 4); break;
				case (byte)EModulation.WFM:
				case (byte)EModulation.FM:
					mdata = 6;
					mode = (byte)EModulation.FM;
					break;
				default:
					mdata = 4;
					mode = (byte)EModulation.AM;
					break;
			}
		
			// On a mode change the filter list is rebuilt: CW and AM offer narrow and normal,
			// other modes only normal, which is then forced into filter. The event carries the new
			// lists.
			if (mode != this._Mode)
			{
				//New mode
				if (mode == (byte)EModulation.CW || mode == (byte)EModulation.AM)
				{
					AvailableFilters = new byte[2] { (byte)EFilters.narrow, (byte)EFilters.normal };
				}
				else
				{
					AvailableFilters = new byte[1] { (byte)EFilters.normal };
					filter = (byte)EFilters.normal;
				}
				if (AvailableModesChanged != null)
				{
					AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
				}
			}

			this.SendCommand(ECatCommand.SetMode, mdata, 0, 0, 0);


			// The frequency in 10 Hz units is written as eight decimal digits and each pair parsed
			// as hex, giving packed BCD: 14195000 Hz becomes "01419500", bytes 01 41 95 00, sent
			// as 00 95 41 01 and then opcode 0x0A.
			string fre = (frequency / 10).ToString("00000000");
			this.SendCommand(ECatCommand.SetFrequency, byte.Parse(fre.Substring(0, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(fre.Substring(2, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(fre.Substring(4, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(fre.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)); 

			// State is stored only after both commands go out, so a failed write leaves the
			// previous values for the next zero-filled call.
			this._Frequency = frequency;
			this._Mode = mode;
			this._Filter = filter;
			return Result.OK;
		}

		#endregion

		#region unsupported functions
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


		public UserSetting[] GetSettings()
		{
			return new UserSetting[]{
				UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", SerialPort.GetPortNames())
			};
		}

		/// <summary>
		/// Sends a raw CAT command to the radio. No validation, no wipe's
		/// </summary>
		/// <param name="Command"></param>
		/// <param name="d0"></param>
		/// <param name="d1"></param>
		/// <param name="d2"></param>
		/// <param name="d3"></param>
		protected void SendCommand(ECatCommand Command, byte d0, byte d1, byte d2, byte d3)
		{
			//Here we assemble the command. The more significant digit goes before the other. Command is last.
			COM.Write(new byte[] { d3, d2, d1, d0, (byte)Command }, 0, 5);
			// Pauses after each command; GetStatus reads the meter reply only after this delay.
			Thread.Sleep(100);
		}

	}
}
