/*
 * Drives a receiver over a 1200-baud serial line with short ASCII commands, some followed by raw
 * bytes and ended by a carriage return. Configure must run before Open, which reads the port name
 * from the stored settings. SetTuning keeps mode and filter corrections in fields and resends the
 * tuning command on every call once a frequency is known, so a mode or filter change also retunes
 * with the new corrections. GetStatus polls the signal level by sending X and reading an echo plus
 * two bytes.
 */
namespace Radio.Other
{
	using System;
	using System.Text;

	using URadioServer;
	using URadioServer.Radio;
	using System.IO.Ports;

	class RX320 : IReceiver, IPluginSettings
	{

		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;


		public RX320()
		{
			this._capabilities = new ReceiverCapabilities();
			this._capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.AGC, ReceiverOptions.Signal }; ;
			this.Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(1, 30000000) };
			this.Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, "AM");
			Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, "USB");
			Capabilities.Modes.Add((byte)EModulation.CW, "CW");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add((byte)EFilters.narrow, "450Hz");
			Capabilities.Filters.Add((byte)EFilters.medium, "1.5kHz");
			Capabilities.Filters.Add((byte)EFilters.normal, "3kHz");
			Capabilities.Filters.Add((byte)EFilters.wide1, "5.1kHz");
			Capabilities.Filters.Add((byte)EFilters.wide2, "6kHz");
			_availableFilters = new byte[] { (byte)EFilters.narrow, (byte)EFilters.medium, (byte)EFilters.normal, (byte)EFilters.wide1, (byte)EFilters.wide2 };
			_availableModes = new byte[] { (byte)EModulation.AM, (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW };
		}
		#region private fields
		private SerialPort _comPort= null;
		private Byte[] _availableModes = null;
		private Byte[] _availableFilters = null;
		private ReceiverCapabilities _capabilities;
		private ISettingsCollection _configuration = null;
		private Int32 _mcorr = 0;
		private Int32 _fcorr = 0;
		private Int32 _frequency = 0;
		#endregion
		public UserSetting[] GetSettings()
		{
			return new UserSetting[] { 
														 UserSetting.NewSelectText("Radio.ComPort", System.IO.Ports.SerialPort.GetPortNames())
													  };
		}
		public Byte[] AvailableFilters
		{
			get
			{
				return _availableFilters;
			}
		}

		public Byte[] AvailableModes
		{
			get
			{
				return _availableModes;
			}
		}

		public ReceiverCapabilities Capabilities
		{
			get
			{
				return _capabilities;
			}
		}

		public void Configure(ISettingsCollection Config)
		{
			_configuration = Config;
		}

		public void Open()
		{
			if (_comPort != null && _comPort.IsOpen)
			{
				_comPort.Close();
			}
			_comPort = new SerialPort();
			_comPort.PortName = _configuration.GetItem("Radio.ComPort", "");
			_comPort.BaudRate = 1200;
			_comPort.DataBits = 8;
			_comPort.Handshake = Handshake.None;
			_comPort.DtrEnable = false;
			_comPort.RtsEnable = false;
			_comPort.Parity = Parity.None;
			_comPort.ReadBufferSize = 256;
			_comPort.WriteBufferSize = 128;
			_comPort.Encoding = System.Text.Encoding.ASCII;
			_comPort.StopBits = StopBits.One;
			_comPort.WriteTimeout = 1000;
			_comPort.ReadTimeout = 1000;
			// WriteLine appends this carriage return to each command.
			_comPort.NewLine = "\r";
			_comPort.Open();
		}

		public void Close()
		{
			_comPort.Close();
			_comPort.Dispose();
		}


		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = false;
			try
			{
				_comPort.DiscardInBuffer();
				_comPort.WriteLine("X");
				// The reply must start with X; anything else is a failed poll, while a timeout or
				// port error lands in the catch and reports offline.
				if (_comPort.ReadByte() != (int)'X')
				{
					return Result.ERR_Unknown;
				}
				int resH, resL;

				resH = _comPort.ReadByte();
				resL = _comPort.ReadByte();
				if (resH == -1 || resL == -1 )
				{
					return Result.ERR_Unknown;
				}
				// The two bytes form a 16-bit level scaled to 0..255: a raw 5000 gives 127, and
				// anything from 10000 up is capped at 255.
				Signal = (byte)Math.Min((resH * 256 + resL )*255/10000, 255);
				Online = true;
				return Result.OK;
			}
			catch
			{
				return Result.ERR_Offline;
			}
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			switch (Option)
			{
				case ReceiverOptions.Volume:
					{
						_comPort.Write("A ");
						Value = (byte)(Value / 4 * 4); // Round Value to lowest multiple of 4
						// The level is inverted and divided by 4 into 0..63: value 0 sends 63, 128
						// sends 31, 252 sends 0. The rounded value is handed back to the caller.
						_comPort.BaseStream.WriteByte((byte)Math.Min(63,Math.Max((255 - Value) / 4 , 0)));
						_comPort.WriteLine("");
						break;
					}
				case ReceiverOptions.AGC:
					{
						// Any nonzero value is treated as 1; 0 sends G2 and 1 sends G3.
						if (Value> 1) Value = 1;
						_comPort.WriteLine(Value == 0 ? "G2" : "G3");
						break;
					}
				default:
					return Result.ERR_Func;
			}
			return Result.OK;
		}

		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			// Mode 0 leaves the mode alone; an unsupported mode takes the default, which sends M0,
			// clears the correction and writes 1 back to mode.
			if (mode != 0)
			{
				char mod;
				switch ((EModulation)mode)
				{
					case EModulation.LSB:
						mod = '2';
						// _mcorr is the sign of the filter offset added when tuning: LSB and CW
						// subtract it, USB adds it, the default leaves it out.
						_mcorr = -1;
						break;
					case EModulation.USB:
						mod = '1';
						_mcorr = 1;
						break;
					case EModulation.CW:
						mod = '3';
						_mcorr = -1;
						break;
					default:
						_mcorr = 0;
						mod = '0';
						mode = 1;
						break;
				}
				_comPort.WriteLine("M" + mod.ToString());
			}
			if (filter != 0)
			{
				byte fil;
				switch (filter)
				{
					case (byte)EFilters.narrow:
						fil = 29;
						_fcorr = 425;
						break;
					case (byte)EFilters.medium:
						fil = 20;
						_fcorr = 950;
						break;
					case (byte)EFilters.normal:
						fil = 10;
						_fcorr = 1700;
						break;
					case (byte)EFilters.wide1:
						fil = 5;
						_fcorr = 2750;
						break;
					// An unknown filter falls back to wide2, which is written back to the caller.
					default:
						_fcorr = 3200;
						fil = 0;
						filter = (byte)EFilters.wide2;
						break;
				}
				_comPort.Write("W");
				_comPort.BaseStream.WriteByte(fil);
				_comPort.WriteLine("");
			}

			if (frequency != 0)
			{
				// Zero keeps the last frequency, so tuning is still sent after a mode or filter
				// change.
				_frequency = (int)frequency;
			}
			if (_frequency != 0)
			{

				double fdesiredinmhz = _frequency / 1000000.0;
				double faddcorrInmhz = 0;

				// Example for 7100000 Hz, USB, normal filter: 7.1 - 0.00125 + 0.0017 = 7.10045,
				// times 400 is 2840.18, so icounter is 2840 and icounter2 about 0.18 * 13650,
				// roughly 2457; icounter becomes 20840 and the BFO value is (1700 + 8000) * 2.73,
				// about 26481. Each goes out high byte first after N.
				double ffrequency = fdesiredinmhz - 0.00125 + _mcorr*((_fcorr + faddcorrInmhz) / 1000000.0);
				ushort icounter = (ushort)(ffrequency * 400);
				ushort icounter2 = (ushort)((ffrequency * 400 - icounter) * 2500 * 5.46);
				icounter += 18000;
				ushort bfofrequency = ((ushort)((_fcorr + faddcorrInmhz + 8000.0) * 2.73));
				_comPort.Write("N");
				_comPort.BaseStream.WriteByte((byte)((icounter >> 8)));
				_comPort.BaseStream.WriteByte((byte)(icounter & 0xff));
				_comPort.BaseStream.WriteByte((byte)((icounter2 >> 8))); //Freq MSB, LSB
				_comPort.BaseStream.WriteByte((byte)(icounter2 & 0xff));
				_comPort.BaseStream.WriteByte((byte)((bfofrequency >> 8))); //BFO MSB, LSB
				_comPort.BaseStream.WriteByte((byte)(bfofrequency & 0xff));
				_comPort.WriteLine("");
			}
			return Result.OK;
		}
		#region unsupported functions
		public Result ChangeRadioText()
		{
			return Result.ERR_Func;
		}

		public String RadioText
		{
			get { return null; }
		}
		#endregion
	}
}
