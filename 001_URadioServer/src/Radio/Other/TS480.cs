/*
 * Drives a serial-attached transceiver with ASCII commands as an IReceiver plugin. Configure must
 * run before Open, which builds the port from the stored settings. GetStatus, SetOption and
 * SetTuning then write ';'-terminated commands on that port. SetTuning keeps the last frequency,
 * mode and filter, so zero arguments mean unchanged, and it swaps the advertised filter list when
 * the mode changes. GetStatus polls the signal reading and, on timeouts, runs a wake-up sequence
 * and reports offline.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Text;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
	internal class TS480 : IReceiver, URadioServer.IPluginSettings
	{
		public UserSetting[] GetSettings()
		{
			return new UserSetting[]{
				UserSetting.NewSelectText("Radio.Other.TS480.BaudRate", new string[]{"4800","9600","19200","38400","57600","115200"}, "9600"),
				UserSetting.NewSelectText("Radio.Other.TS480.ComPort", SerialPort.GetPortNames())
				};
		}

        SerialPort COM;
		
		#region Connection settings and capabilities
		
		byte[] _AvailableModes;
		public byte[] AvailableModes { get { return _AvailableModes; } }
		
		byte[] _AvailableFilters;
		public byte[] AvailableFilters { get { return _AvailableFilters; } }
		
		ReceiverCapabilities _Capabilities;
		public ReceiverCapabilities Capabilities { get { return _Capabilities; } }

		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

		#endregion
		
		
		
		public TS480()
		{
			_Capabilities = new ReceiverCapabilities();
			_Capabilities.Options = new ReceiverOptions[]
			{
			ReceiverOptions.Filter,
			ReceiverOptions.Frequency,
			ReceiverOptions.Mode,
			ReceiverOptions.AGC,
			ReceiverOptions.Attenuator,
			ReceiverOptions.NoiseBlanker,
			ReceiverOptions.Signal,
			ReceiverOptions.Squelch
			};
			Capabilities.Bands = new FrequencyRange[]
			{
			new FrequencyRange(30000, 60000000)
			};
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, @"AM");
			Capabilities.Modes.Add((byte)EModulation.FM, @"FM");
			Capabilities.Modes.Add((byte)EModulation.LSB, @"LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, @"USB");
			Capabilities.Modes.Add((byte)EModulation.CW, @"CW");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add((byte)EFilter.K1_6, @"1.6 kHz");
			Capabilities.Filters.Add((byte)EFilter.K2_5, "2.5 kHz");
			Capabilities.Filters.Add((byte)EFilter.K3, "3 kHz");
			Capabilities.Filters.Add((byte)EFilter.K4, "4 kHz");
			Capabilities.Filters.Add((byte)EFilter.K5, "5 kHz");
			
			_AvailableFilters = new byte[]
			{
			(byte)EFilter.K1_6,
			(byte)EFilter.K2_5,
			(byte)EFilter.K3,
			(byte)EFilter.K4,
			(byte)EFilter.K5
			};
			
			_AvailableModes = new byte[]
			{
			(byte)EModulation.AM,
			(byte)EModulation.WBFM,
			(byte)EModulation.FM,
			(byte)EModulation.LSB,
			(byte)EModulation.USB,
			(byte)EModulation.CW
			};
		}
		private ISettingsCollection _Configuration;
		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}
		
		/// <summary>
		/// _Configuration is dereferenced here, so Configure must run first. 4800 baud gets two
		/// stop bits and other rates get one. NewLine is ';', so every WriteLine ends its command
		/// with ';'.
		/// </summary>
		public void Open()
		{
			COM = new SerialPort();
			
			if (COM.IsOpen) COM.Close();
			COM.PortName = _Configuration.GetItem("Radio.Other.TS480.ComPort", "");
			COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Other.TS480.BaudRate", "9600"));
			COM.DataBits = 8;
			COM.Handshake = Handshake.RequestToSend;
			COM.DtrEnable = false;
			COM.RtsEnable = false;
			COM.Parity = Parity.None;
			COM.ReadBufferSize = 256;
			COM.WriteBufferSize = 128;
			COM.Encoding = Encoding.ASCII;
			if (COM.BaudRate == 4800) COM.StopBits = StopBits.Two;
			else COM.StopBits = StopBits.One;
			COM.WriteTimeout = 1000;
			COM.ReadTimeout = 1000;
			COM.NewLine = @";";
			
			COM.Open();
		}
		
		
		
		/// <summary>
		/// The port is disposed, so Open must run again, creating a new port, before any further
		/// command.
		/// </summary>
		public void Close()
		{
			COM.Close();
			COM.Dispose();
		}
		
		
		private ulong _Frequency;
		private byte _Mode;
		private byte _Filter;
		
		/// <summary>
		/// GetStatus sends SM0 and expects exactly eight characters, such as "SM00015;". Characters
		/// 3..6 give the reading: 15 yields Signal 195, and 20 or more caps at 255. Online becomes
		/// true only if those four characters parse, and SquelchOpen is always true on a good
		/// reply.
		/// </summary>
		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			char[] data = new char[8];
			Online = false;
			Thread.Sleep(25);
			COM.DiscardInBuffer();
			Thread.Sleep(25);
			try
			{
				COM.WriteLine("SM0");
			}
			catch (TimeoutException)
			{
				// A write timeout is treated as a sleeping radio. After 4 s, handshaking is
				// dropped and PS1 is sent twice, 1 s apart. PS1 is then sent once more with RTS
				// restored. The call reports offline either way, and a further failure adds a 10 s
				// pause.
				Logger.LogA("TS480.GetStatus - Write operation timed out, trying to wake receiver up");
				Thread.Sleep(4000);
				COM.Handshake = Handshake.None;
				COM.WriteLine("PS1"); Thread.Sleep(1000); COM.WriteLine("PS1");
				COM.Handshake = Handshake.RequestToSend;
				Thread.Sleep(1000);
				try
				{
					COM.WriteLine("PS1");
				}
				catch (TimeoutException)
				{
					Logger.LogA("TS480.GetStatus - Wakeup has failed");
					Thread.Sleep(10000);
				}
				return Result.ERR_Offline;
			}
			Thread.Sleep(25);
			int s;
			int l;
			try
			{
				// Read may return fewer characters than requested, so the loop accumulates until
				// eight arrive. Each call waits up to ReadTimeout.
				for (l = 0; l < 8; ) l += COM.Read(data, l, 8 - l);
			}
			catch (TimeoutException)
			{
				Logger.LogA("TS480.GetStatus - Read operation timed out, trying to wake receiver up");
				Thread.Sleep(4000);
				try
				{
					COM.WriteLine("PS1");
				}
				catch (TimeoutException) { }
				Thread.Sleep(1000);
				return Result.ERR_Offline;
			}
			
			if (l == 8 && data[0] == 'S' && data[1] == 'M' && data[7] == ';')
			{
				Online = int.TryParse(new string(data, 3, 4), out s);
				Signal = (byte)Math.Min(255, s * 13);
				SquelchOpen = true;
				return Result.OK;
			}
			else
			{
				Logger.LogA("TS480.GetStatus - Got invalid response (" + l.ToString() + "): " + new string (data, 0, l));
				Thread.Sleep(5000);
				return Result.ERR_Offline;
			}
		}
		
		/// <summary>
		/// Values are clamped and written back through ref, so the caller sees what was sent: AGC 5
		/// becomes 2 and sends "GT002;". Squelch is not clamped, since a byte always fits three
		/// digits. Options not listed return ERR_Func and write nothing.
		/// </summary>
		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			switch (Option)
			{
				case ReceiverOptions.AGC:
					if (Value > 2) Value = 2;
					COM.WriteLine("GT" + Value.ToString("000"));
					break; 
				case ReceiverOptions.NoiseBlanker:
					if (Value > 1) Value = 1;
					COM.WriteLine("NB" + Value.ToString());
					break;
				case ReceiverOptions.Attenuator:
					if (Value > 1) Value = 1;
					COM.WriteLine("RA" + Value.ToString("00"));
					break;
				case ReceiverOptions.Squelch:
					COM.WriteLine("SQ0" + Value.ToString("000"));
					break;
				default:
					return Result.ERR_Func;
			}
			return Result.OK;
		}
		
		/// <summary>
		/// Frequency is clamped to the single band, 30 kHz to 60 MHz. Any mode other than LSB, USB,
		/// CW or AM, including WBFM, is sent as FM and written back as FM.
		/// </summary>
		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			char radioMode = '\0';
			if (frequency == 0) frequency = _Frequency;
			if (mode == 0) mode = _Mode;
			if (filter == 0) filter = _Filter;
			
			if (frequency < Capabilities.Bands[0].Begin) frequency = Capabilities.Bands[0].Begin;
			if (frequency > Capabilities.Bands[0].End) frequency = Capabilities.Bands[0].End;

			switch ((EModulation)mode)
			{
				case EModulation.LSB: radioMode = '1'; break; //  1 LSB
				case EModulation.USB: radioMode = '2'; break; //  2 USB
				case EModulation.CW: radioMode = '3'; break; //  3 CW
				case EModulation.AM: radioMode = '5';  break; //  5 AM
				default:
					mode = (byte)EModulation.FM;
					radioMode = '4'; break; //  4 FM
			}
			
			COM.WriteLine("MD" + radioMode);

			if (mode == (byte)EModulation.AM)
			{
				if (_Mode != mode) _AvailableFilters = new byte[]
				{
					(byte)EFilter.K2_5,
					(byte)EFilter.K3,
					(byte)EFilter.K4,
					(byte)EFilter.K5	
				};
				
				// The first listed filter whose byte value is not below the requested one is
				// chosen, otherwise K5, and the choice is written back. AM has no 1.6 kHz entry
				// and uses its own SH codes.
				if (filter <= (byte)EFilter.K2_5) { filter = (byte)EFilter.K2_5; COM.WriteLine("SH00"); }
				else if (filter <= (byte)EFilter.K3) { filter = (byte)EFilter.K3; COM.WriteLine("SH01"); }
				else if (filter <= (byte)EFilter.K4) { filter = (byte)EFilter.K4; COM.WriteLine("SH02"); }
				else { filter = (byte)EFilter.K5; COM.WriteLine("SH03"); }
			}
			else
			{
				if (_Mode != mode) _AvailableFilters = new byte[]
				{
					(byte)EFilter.K1_6,
					(byte)EFilter.K2_5,
					(byte)EFilter.K3,
					(byte)EFilter.K4,
					(byte)EFilter.K5	
				};
				
				if (filter <= (byte)EFilter.K1_6) { filter = (byte)EFilter.K1_6; COM.WriteLine("SH03"); }
				else if (filter <= (byte)EFilter.K2_5) { filter = (byte)EFilter.K2_5; COM.WriteLine("SH07"); }
				else if (filter <= (byte)EFilter.K3) { filter = (byte)EFilter.K3; COM.WriteLine("SH10"); }
				else if (filter <= (byte)EFilter.K4) { filter = (byte)EFilter.K4; COM.WriteLine("SH12"); }
				else { filter = (byte)EFilter.K5; COM.WriteLine("SH13"); }
			}

			// _Mode still holds the previous mode at this point, so the event fires only on a
			// change and carries the filter list just chosen.
			if (_Mode != mode && AvailableModesChanged != null) AvailableModesChanged(this, new AvailableModesChangedEventArgs(_AvailableModes, _AvailableFilters));

			// The frequency goes out as 11 zero-padded digits: 7100000 sends "FA00007100000;".
			// State is stored only after every write, so a write timeout leaves the previous
			// values.
			COM.WriteLine("FA" + frequency.ToString("00000000000"));
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;

			return Result.OK;
		}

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
