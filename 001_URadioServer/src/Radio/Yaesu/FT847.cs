/*
 * Controls a Yaesu radio over binary CAT commands for either of two models chosen at construction.
 * SendCommand writes every command as five bytes, four parameters then the opcode, and pauses 100
 * ms after each. Configure must run before Open. Only the FT847 model gets CatOn, both at Open and
 * after any GetStatus failure. SetTuning remembers the last settings, so zero arguments keep them,
 * and the filter is always WIDE.
 */
using System;
using System.IO.Ports;
using System.Text;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Yaesu
{
	public class FT847 : IReceiver, URadioServer.IPluginSettings
	{
		public UserSetting[] GetSettings()
		{
			return new UserSetting[]{
				UserSetting.NewSelectText("Radio.Yaesu.CAT.BaudRate", new string[]{"4800","9600","38400"}),
				UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", SerialPort.GetPortNames())
				};
		}
		
		public FT847(Model model)
		{
			this.model = model;
			Capabilities = new ReceiverCapabilities();
			Capabilities.Options = new ReceiverOptions[]
			{
				ReceiverOptions.Filter,
				ReceiverOptions.Frequency,
				ReceiverOptions.Mode,
				ReceiverOptions.Signal
			};
			Capabilities.Bands = new FrequencyRange[]
			{
				new FrequencyRange(100000, 512000000)
			};
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, @"AM");
			Capabilities.Modes.Add((byte)EModulation.FM, @"NFM");
			Capabilities.Modes.Add((byte)EModulation.LSB, @"LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, @"USB");
			Capabilities.Modes.Add((byte)EModulation.CW, @"CW");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add((byte)EFilter.WIDE, @"AUTO");
			
			AvailableFilters = new byte[]
			{
				(byte)EFilter.WIDE
			};
			
			AvailableModes = new byte[]
			{
				(byte)EModulation.AM,
				(byte)EModulation.FM,
				(byte)EModulation.LSB,
				(byte)EModulation.USB,
				(byte)EModulation.CW
			};
		}
		
		SerialPort COM;
		
		protected enum ECatCommand : byte
		{
            CatOn = 0x00,
            Frequency = 0x01,
            OpMode = 0x07,
            ReadRXStatus = 0xE7
		}
		
		public enum Model
		{
			FT847,
			FT897
		}
		
		public byte[] AvailableFilters
		{
			get; private set;
		}
		public byte[] AvailableModes
		{
			get; private set;
		}
		public ReceiverCapabilities Capabilities
		{
			get; private set;
		}

		private ISettingsCollection _Configuration;
		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}
		
		/// <summary>
		/// DTR and RTS are held high with no handshaking, and two stop bits are used at every rate.
		/// </summary>
		public void Open()
		{
			COM = new SerialPort();
			COM.PortName = _Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
			COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.BaudRate", "57600"));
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
			if (model == Model.FT847) SendCommand(ECatCommand.CatOn);
		}
		
		public void Close()
		{
			COM.Close();
		}
		
		private ulong _Frequency;
		private byte _Mode;
		private byte _Filter;
		bool _Online;
		Model model;
		
		/// <summary>
		/// The one status byte is decoded as follows: its low nibble shifted left by 4 becomes
		/// Signal (0..240), and bit 7 sets SquelchOpen. For example, 0x8A gives Signal 160 with
		/// squelch open.
		/// </summary>
		public virtual Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			byte status = 0;
			try
			{
				COM.DiscardInBuffer();
				SendCommand(ECatCommand.ReadRXStatus);
				status = (byte)COM.ReadByte();
				Signal = (byte)((status & 0x0F) << 0x04);
				SquelchOpen = ((status & 0x80) != 0);
				Online = true;
				_Online = true;
				return Result.OK;
			}
			catch (Exception ex)
			{
				// Non-timeout errors are logged, with a 5 s pause, only on the transition from
				// online. Plain timeouts stay silent.
				if (_Online && !(ex is TimeoutException))
				{
					Logger.LogA(ex);
					System.Threading.Thread.Sleep(5000);
				}
				// Errors while re-enabling CAT are ignored because the call already reports
				// offline.
				try { if (model == Model.FT847) SendCommand(ECatCommand.CatOn); }
				catch (Exception) { }
				Online = false;
				_Online = false;
				return Result.ERR_Offline;
			}
		}
		
		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			return Result.ERR_Func;
		}
		
		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			byte opMode = 0;
			if (frequency == 0) frequency = _Frequency;
			if (mode == 0) mode = _Mode;
			if (filter == 0) filter = _Filter;
			// FM and WBFM share the FM opcode, and unknown modes fall back to AM. The substituted
			// mode is written back.
			if (frequency < 100000) frequency = 100000;
			if (frequency > 512000000) frequency = 512000000;

			switch (mode)
			{
				case (byte)EModulation.LSB: opMode = 0x00; break;
				case (byte)EModulation.USB: opMode = 0x01; break;
				case (byte)EModulation.AM: opMode = 0x04; break;
				case (byte)EModulation.CW: opMode = 0x02; break;
				case (byte)EModulation.FM:  
				case (byte)EModulation.WBFM: opMode = 0x08; mode = (byte)EModulation.FM; break;
				default: 
					opMode = 0x04; 
					mode = (byte)EModulation.AM;
					break;
			}
			
			filter = (byte)EFilter.WIDE;
			SendCommand(ECatCommand.OpMode, opMode);

			// The frequency is sent in 10 Hz units as packed BCD, by parsing each two-digit group
			// as hex. So 145500000 Hz becomes "14550000", giving bytes 0x14, 0x55, 0x00, 0x00.
			string fq = (frequency / 10).ToString("00000000");
			
			SendCommand(ECatCommand.Frequency,
				byte.Parse(fq.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(fq.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(fq.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
				byte.Parse(fq.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));
			
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;
			
			return Result.OK;
		}
		
		protected void SendCommand(ECatCommand Command, byte Arg0)
		{
			SendCommand(Command, Arg0, 0x00, 0x00, 0x00);
		}
		
		protected void SendCommand(ECatCommand Command)
		{
			SendCommand(Command, 0x00, 0x00, 0x00, 0x00);
		}
		
		/// <summary>
		/// Because of the 100 ms pause after each write, one SetTuning call spends at least 200 ms
		/// here.
		/// </summary>
		protected void SendCommand(ECatCommand Command, byte Arg0, byte Arg1, byte Arg2, byte Arg3)
		{
			COM.Write(new byte[]{Arg0, Arg1, Arg2, Arg3, (byte)Command}, 0, 5);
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
