/*
 * Drives receivers over serial links. Each class opens a SerialPort from the settings passed to
 * Configure, then turns the server's tuning and option calls into short text commands that end in
 * a carriage return. Configure must run before Open, since Open reads the stored settings. Close
 * sends a final command and replaces the port, so Open can run again. SetTuning keeps the last
 * accepted frequency, mode and filter, so a zero argument reuses them, and it snaps the filter to
 * one of four widths. Both NRD classes read the same two setting keys, so they share one baud rate
 * and one port choice.
 */
using System;
using System.IO.Ports;
using System.Threading;
using URadioServer.Radio;

namespace Radio.Other
{
	/// <summary>
	/// Keeps all TS480 behaviour and only replaces the band list with a single range from 30000 to
	/// 500000000.
	/// </summary>
	class TS2000 : TS480
	{
		public TS2000()
		: base()
		{
			Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(30000, 500000000) };
		}
		
	}
	/// <summary>
	/// Capabilities are fixed in the constructor, and status is never read from the radio, so
	/// GetStatus always reports online, squelch open and zero signal.
	/// </summary>
	public class NRD525 : URadioServer.Radio.IReceiver, URadioServer.IPluginSettings
	{
		protected byte[] _AvailableModes;
		protected byte[] _AvailableFilters;
		protected URadioServer.Radio.ReceiverCapabilities _Capabilities;
		protected URadioServer.ISettingsCollection _Configuration;
		/// <summary>
		/// These hold the last values SetTuning accepted; a zero argument to SetTuning falls back
		/// to them, and they stay zero until the first successful call.
		/// </summary>
		protected UInt64 _Frequency;
		protected Byte _Mode;
		protected Byte _Filter;

		#region Receiver interface implementation
		private EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> _AvailableModesChanged;
		public event EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> AvailableModesChanged
		{
			add { _AvailableModesChanged += value; }
			remove { _AvailableModesChanged -= value; }
		}
		private EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> _RadioTextChanged;
		public event EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> RadioTextChanged
		{
			add { _RadioTextChanged += value; }
			remove { _RadioTextChanged -= value; }
		}

		public byte[] AvailableFilters
		{
			get { return _AvailableFilters; }
		}
		public byte[] AvailableModes
		{
			get { return _AvailableModes; }
		}
		public URadioServer.Radio.ReceiverCapabilities Capabilities
		{
			get { return _Capabilities; }
		}
		#endregion // Receiver interface implementation
		#region IPluginSettings interface implementation
		/// <summary>
		/// The baud rate is offered as free text with 4800 as default, and the port as a choice
		/// among the port names present at the time of the call; Open reads these same keys.
		/// </summary>
		public URadioServer.UserSetting[] GetSettings()
		{
			return new URadioServer.UserSetting[]
			{
				URadioServer.UserSetting.NewText("Radio.JRC.NRD545.BaudRate", "4800"),
				URadioServer.UserSetting.NewSelectText("Radio.JRC.NRD545.ComPort", System.IO.Ports.SerialPort.GetPortNames())
			};
		}
		#endregion // IPluginSettings interface implementation
		
		/// <summary>
		/// Close disposes this port and assigns a new one, which Open then configures from scratch.
		/// </summary>
		protected SerialPort COM = new SerialPort();
		
		public NRD525()
		{
			_Capabilities = new URadioServer.Radio.ReceiverCapabilities();
			_Capabilities.Options = new URadioServer.Radio.ReceiverOptions[]
			{
				URadioServer.Radio.ReceiverOptions.Filter
				, URadioServer.Radio.ReceiverOptions.Frequency
				, URadioServer.Radio.ReceiverOptions.Mode
				, URadioServer.Radio.ReceiverOptions.AGC
				, URadioServer.Radio.ReceiverOptions.Attenuator
				, URadioServer.Radio.ReceiverOptions.Squelch
			};
			Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(100000, 29999999) };
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add(1, "AM");
			Capabilities.Modes.Add(3, "FM");
			Capabilities.Modes.Add(4, "LSB");
			Capabilities.Modes.Add(5, "USB");
			Capabilities.Modes.Add(6, "CW");
			// SetTuning's switch handles keys 128 and 129 directly and the other modes through
			// EModulation.
			Capabilities.Modes.Add(2, "WFM");
			Capabilities.Modes.Add(128, "RTTY");
			Capabilities.Modes.Add(129, "FAX");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(6,  "Narrow");
			Capabilities.Filters.Add(15, "Intermediate");
			Capabilities.Filters.Add(50, "Wide");
			Capabilities.Filters.Add(230, "AUX");
			// Same values as the Filters keys; SetTuning snaps any requested width to one of them.
			_AvailableFilters = new byte[] { 6, 15, 50, 230 };
			_AvailableModes = new byte[] { 1, 3, 4, 5, 6, 2, 128, 129 };
		}

		#region Receiver interface implementation
		public void Configure(URadioServer.ISettingsCollection Config)
		{
			// Only stores the settings; Open reads them later, so calling Open before Configure
			// throws on the null reference.
			_Configuration = Config;
		}
		
		public void Open()
		{
			if (COM.IsOpen)
			{
				COM.Close();
			}
			// Int32.Parse throws on a non-numeric baud setting, which leaves the port closed. An
			// empty port setting keeps the SerialPort's default name.
			COM.BaudRate = Int32.Parse(_Configuration.GetItem("Radio.JRC.NRD545.BaudRate", "4800"));
			String port = _Configuration.GetItem("Radio.JRC.NRD545.ComPort", "");
			if (port.Length > 0)
			{
				COM.PortName = port;
			}
			COM.DataBits = 8;
			COM.Handshake = System.IO.Ports.Handshake.None;
			COM.DtrEnable = true;
			COM.RtsEnable = true;
			COM.Parity = System.IO.Ports.Parity.None;
			COM.ReadBufferSize = 256;
			COM.WriteBufferSize = 128;
			COM.Encoding = System.Text.Encoding.Default;
			COM.StopBits = StopBits.One;
			COM.WriteTimeout = 1000;
			COM.ReadTimeout = 500;
			// WriteLine in SendCommand appends this carriage return as the end of each command.
			COM.NewLine = "\r";
			COM.Open();
			// This is the first command after the port opens; Close sends H0 as its counterpart.
			SendCommand("H1");
		}
		
		public void Close()
		{
			// H0 is written before the port closes, so Close needs an open port; the new
			// SerialPort left behind lets Open be called again.
			SendCommand("H0");
			COM.Close();
			COM.Dispose();
			COM = new SerialPort();
		}
		
		/// <summary>
		/// Joins the parts with no separator, so ("B", "1") goes out as B1 plus a carriage return.
		/// Pending input is dropped first, so a later ReadLine sees only the reply to this command.
		/// The 100 ms pause spaces the commands apart.
		/// </summary>
		protected void SendCommand(params String[] Command)
		{
			COM.DiscardInBuffer();
			COM.WriteLine(String.Join("", Command));
			System.Threading.Thread.Sleep(100);
		}
		
		public virtual URadioServer.Radio.Result SetTuning(ref System.UInt64 frequency, ref System.Byte mode, ref System.Byte filter)
		{
			// Zero in any argument means keep the value from the last successful call; the ref
			// parameters carry back the values actually used.
			if (frequency == 0)
			{
				frequency = _Frequency;
			}
			if (mode == 0)
			{
				mode = _Mode;
			}
			if (filter == 0)
			{
				filter = _Filter;
			}			
			Byte modeIndex = 0;
			Byte bandwidthIndex = 0;
			
			// Snaps the width to a bucket: below 15 becomes 6 (B2), 15-49 becomes 15 (B1), 50-229
			// becomes 50 (B0), and 230 and up becomes 230 (B3). For example, 20 is sent as B1 and
			// returned as 15.
			if (filter < 15)
			{
				bandwidthIndex = 2;
				filter = 6;
			}
			else if (filter < 50)
			{
				bandwidthIndex = 1;
				filter = 15;
			}
			else if (filter < 230)
			{
				filter = 50;
				bandwidthIndex = 0;
			}
			else
			{
				filter = 230;
				bandwidthIndex = 3;
			}
			// The bandwidth is sent before the frequency and mode checks, so it changes even when
			// ERR_Range is returned afterwards.
			SendCommand("B", bandwidthIndex.ToString());
			if (frequency < 100000 || frequency > 29999999)
			{
				return URadioServer.Radio.Result.ERR_Range;
			}
			// The frequency is divided by ten and padded to eight digits, so 7050000 is sent as
			// F00705000.
			SendCommand("F", (frequency/10).ToString("00000000"));
			// An unknown mode returns ERR_Range after B and F have already been sent, and the
			// stored state is not updated.
			switch (mode)
			{
				case (Byte)URadioServer.Radio.EModulation.CW: // CW
					modeIndex = 1;
					break;
				case (Byte)URadioServer.Radio.EModulation.USB: //SSB-U
					modeIndex = 2;
					break;
				case (Byte)URadioServer.Radio.EModulation.LSB: //SSB-L
					modeIndex = 3;
					break;
				case (Byte)URadioServer.Radio.EModulation.AM: //AM
					modeIndex = 4;
					break;
				case (Byte)URadioServer.Radio.EModulation.NFM: //FM
				case (Byte)URadioServer.Radio.EModulation.WFM:
					modeIndex = 5;
					break;
				case 128: //FSK
					modeIndex = 0;
					break;
				case 129: //FAX
					modeIndex = 6;
					break;
				default:
					return URadioServer.Radio.Result.ERR_Range;
			}
			SendCommand("D", modeIndex.ToString());
			// State is stored only after all three commands have been sent.
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;
			return URadioServer.Radio.Result.OK;
		}
		
		public virtual URadioServer.Radio.Result GetStatus(ref System.Boolean Online, ref System.Boolean SquelchOpen, ref System.Byte Signal)
		{
			// These are fixed values; nothing is read from the port.
			Online = true;
			SquelchOpen = true;
			Signal = 0;
			return URadioServer.Radio.Result.OK;
		}
		
		public virtual URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref System.Byte Value)
		{
			switch (Option)
			{
				case URadioServer.Radio.ReceiverOptions.Squelch:
					// The squelch value is sent as three digits with no range check, so 5 becomes
					// LL005.
					SendCommand("LL", Value.ToString("000"));
					return URadioServer.Radio.Result.OK;
				case URadioServer.Radio.ReceiverOptions.Attenuator:
					// Any non-zero value is clamped to 1 and reported back through Value.
					if (Value > 0)
					{
						Value = 1;
						SendCommand("A1");
					}
					else
					{
						SendCommand("A0");
					}
					return URadioServer.Radio.Result.OK;
				case URadioServer.Radio.ReceiverOptions.AGC:
					// Non-zero sends G0 and zero sends G2, the reverse of NRD535's pairing of G1
					// and G0.
					if (Value > 0)
					{
						Value = 1;
						SendCommand("G0");
					}
					else
					{
						SendCommand("G2");
					}
					return URadioServer.Radio.Result.OK;
				// Filter, Frequency and Mode are listed in Options but handled by SetTuning, so
				// they fall through to ERR_Func here.
				default:
					return URadioServer.Radio.Result.ERR_Func;
			}
		}

		#region IReceiver implementation
		public URadioServer.Radio.Result ChangeRadioText()
		{
			return URadioServer.Radio.Result.ERR_Func;
		}

		public String RadioText
		{
			get { return null; }
		}

		#endregion // IReceiver implementation
		#endregion // Receiver interface implementation
	}
	/// <summary>
	/// Uses the same serial text protocol as NRD525. GetStatus, however, queries the radio for
	/// signal and squelch, every argument check runs before any command is sent, and the frequency
	/// is sent undivided.
	/// </summary>
	public class NRD535 : URadioServer.Radio.IReceiver, URadioServer.IPluginSettings
	{
		protected URadioServer.ISettingsCollection configuration;
		protected UInt64 _Frequency;
		protected Byte _Mode;
		protected Byte _Filter;

		#region Receiver interface implementation
		public event EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> RadioTextChanged;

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
		public URadioServer.Radio.ReceiverCapabilities Capabilities
		{
			get;
			private set;
		}
		#endregion // Receiver interface implementation
		#region IPluginSettings interface implementation
		public URadioServer.UserSetting[] GetSettings()
		{
			return new URadioServer.UserSetting[]
			{
				URadioServer.UserSetting.NewText("Radio.JRC.NRD545.BaudRate", "4800"),
				URadioServer.UserSetting.NewSelectText("Radio.JRC.NRD545.ComPort", System.IO.Ports.SerialPort.GetPortNames())
			};
		}
		#endregion // IPluginSettings interface implementation

		protected SerialPort port = new SerialPort();

		public NRD535()
		{
			Capabilities = new URadioServer.Radio.ReceiverCapabilities();
			// Adds NoiseBlanker, Signal and IfShift to the NRD525 list but leaves out Squelch,
			// which SetOption has no case for.
			Capabilities.Options = new URadioServer.Radio.ReceiverOptions[]
			{
				URadioServer.Radio.ReceiverOptions.Filter
				, URadioServer.Radio.ReceiverOptions.Frequency
				, URadioServer.Radio.ReceiverOptions.Mode
				, URadioServer.Radio.ReceiverOptions.AGC
				, URadioServer.Radio.ReceiverOptions.Attenuator
				, URadioServer.Radio.ReceiverOptions.NoiseBlanker
				, URadioServer.Radio.ReceiverOptions.Signal
				, URadioServer.Radio.ReceiverOptions.IfShift
			};
			Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(100000, 29999999) };
			Capabilities.Modes.Clear();
			Capabilities.Modes.Add(1, "AM");
			Capabilities.Modes.Add(3, "FM");
			Capabilities.Modes.Add(4, "LSB");
			Capabilities.Modes.Add(5, "USB");
			Capabilities.Modes.Add(6, "CW");
			Capabilities.Modes.Add(128, "RTTY");
			Capabilities.Modes.Add(129, "FAX");
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(3, "Narrow");
			Capabilities.Filters.Add(15, "Intermediate");
			Capabilities.Filters.Add(50, "Wide");
			Capabilities.Filters.Add(230, "AUX");
			AvailableFilters = new byte[] { 3, 15, 50, 230 };
			AvailableModes = new byte[] { 1, 3, 4, 5, 6, 128, 129 };
		}

		#region Receiver interface implementation
		public void Configure(URadioServer.ISettingsCollection Config)
		{
			configuration = Config;
		}

		public void Open()
		{
			if (port.IsOpen)
			{
				port.Close();
			}
			port.BaudRate = Int32.Parse(configuration.GetItem("Radio.JRC.NRD545.BaudRate", "4800"));
			String portName = configuration.GetItem("Radio.JRC.NRD545.ComPort", "");
			if (portName.Length > 0)
			{
				port.PortName = portName;
			}
			port.DataBits = 8;
			port.Handshake = System.IO.Ports.Handshake.None;
			port.DtrEnable = true;
			port.RtsEnable = true;
			port.Parity = System.IO.Ports.Parity.None;
			port.ReadBufferSize = 256;
			port.WriteBufferSize = 128;
			port.Encoding = System.Text.Encoding.Default;
			port.StopBits = StopBits.One;
			port.WriteTimeout = 1000;
			port.ReadTimeout = 500;
			port.NewLine = "\r";
			port.Open();
			SendCommand("H1");
		}

		public void Close()
		{
			SendCommand("H0");
			port.Close();
			port.Dispose();
			port = new SerialPort();
		}

		protected void SendCommand(params String[] Command)
		{
			port.DiscardInBuffer();
			port.WriteLine(String.Join("", Command));
			System.Threading.Thread.Sleep(100);
		}

		public virtual URadioServer.Radio.Result SetTuning(ref System.UInt64 frequency, ref System.Byte mode, ref System.Byte filter)
		{
			if (frequency == 0)
			{
				frequency = _Frequency;
			}
			if (mode == 0)
			{
				mode = _Mode;
			}
			if (filter == 0)
			{
				filter = _Filter;
			}
			Byte bandwidthIndex;
			// Same four-way snap as NRD525 except for the lowest bucket: below 6 becomes 3 (B2),
			// 6-49 becomes 15 (B1), 50-229 becomes 50 (B0), and 230 and up becomes 230 (B3).
			if (filter < 6)
			{
				filter = 3;
				bandwidthIndex = 2;
			}
			else if (filter < 50)
			{
				filter = 15;
				bandwidthIndex = 1;
			}
			else if (filter < 230)
			{
				filter = 50;
				bandwidthIndex = 0;
			}
			else
			{
				filter = 230;
				bandwidthIndex = 3;
			}
			// Range and mode are both checked before anything is written, so a rejected call
			// leaves the radio and the stored state untouched.
			if (frequency < 100000 || frequency > 29999999)
			{
				return URadioServer.Radio.Result.ERR_Range;
			}
			Byte modeIndex;
			switch (mode)
			{
				case (Byte)URadioServer.Radio.EModulation.CW: // CW
					modeIndex = 1;
					break;
				case (Byte)URadioServer.Radio.EModulation.USB: //SSB-U
					modeIndex = 2;
					break;
				case (Byte)URadioServer.Radio.EModulation.LSB: //SSB-L
					modeIndex = 3;
					break;
				case (Byte)URadioServer.Radio.EModulation.AM: //AM
					modeIndex = 4;
					break;
				// Only NFM maps to D5; WFM falls to the default and returns ERR_Range.
				case (Byte)URadioServer.Radio.EModulation.NFM: //FM
					modeIndex = 5;
					break;
				case 128: //FSK
					modeIndex = 0;
					break;
				case 129: //FAX
					modeIndex = 6;
					break;
				default:
					return URadioServer.Radio.Result.ERR_Range;
			}
			SendCommand("B", bandwidthIndex.ToString());
			// The frequency is sent in the units it arrives in, padded to eight digits, so 7050000
			// becomes F07050000; the 29999999 ceiling keeps it within eight digits.
			SendCommand("F", frequency.ToString("00000000"));
			SendCommand("D", modeIndex.ToString());
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;
			return URadioServer.Radio.Result.OK;
		}

		public virtual URadioServer.Radio.Result GetStatus(ref System.Boolean Online, ref System.Boolean SquelchOpen, ref System.Byte Signal)
		{
			// Each query drops stale input, sends a command and reads one line ended by a carriage
			// return within the 500 ms read timeout.
			port.DiscardInBuffer();
			try
			{
				SendCommand("M");
				String response = port.ReadLine();
				Byte level;
				// Skips the first character of the reply and inverts the parsed level, so 55 gives
				// a Signal of 200; if parsing fails, Signal keeps its incoming value.
				if (Byte.TryParse(response.Substring(1), out level))
				{
					Signal = (byte)(255 - level);
				}
				SendCommand("Q");
				response = port.ReadLine();
				// The second character of the Q reply decides squelch: '0' means closed and
				// anything else means open. A reply shorter than two characters throws and is
				// handled below.
				SquelchOpen = !(response[1] == '0');
				Online = true;
			}
			catch (Exception ex)
			{
				// Any failure, including a read timeout, marks the receiver offline, yet the
				// method still returns OK.
				URadioServer.Logger.Log("NRD535.GetStatus: " + ex.Message);
				Online = false;
			}
			return URadioServer.Radio.Result.OK;
		}

		public virtual URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref System.Byte Value)
		{
			switch (Option)
			{
				case URadioServer.Radio.ReceiverOptions.Attenuator:
					if (Value > 0)
					{
						Value = 1;
					}
					// Non-zero is clamped to 1, so the value returned is the one sent.
					SendCommand(Value == 0 ? "A0" : "A1");
					return URadioServer.Radio.Result.OK;
				case URadioServer.Radio.ReceiverOptions.AGC:
					if (Value > 0)
					{
						Value = 1;
					}
					SendCommand(Value == 0 ? "G0" : "G1");
					return URadioServer.Radio.Result.OK;
				case URadioServer.Radio.ReceiverOptions.NoiseBlanker:
					// Values 0 to 2 pass through as N0 to N2; anything above 2 becomes 0.
					if (Value > 2)
					{
						Value = 0;
					}
					SendCommand("N", Value.ToString());
					return URadioServer.Radio.Result.OK;
				case URadioServer.Radio.ReceiverOptions.IfShift:
					// Centres the byte on 128, scales it by ten and adds an explicit sign: 140
					// gives P+0120, 0 gives P-1280 and 255 gives P+1270.
					SendCommand("P" + ((Value - 128) * 10).ToString("+0000;-0000"));
					return URadioServer.Radio.Result.OK;
				default:
					return URadioServer.Radio.Result.ERR_Func;
			}
		}

		#region IReceiver implementation
		public URadioServer.Radio.Result ChangeRadioText()
		{
			return URadioServer.Radio.Result.ERR_Func;
		}

		public String RadioText
		{
			get { return null; }
		}

		#endregion // IReceiver implementation
		#endregion // Receiver interface implementation
	}
}
