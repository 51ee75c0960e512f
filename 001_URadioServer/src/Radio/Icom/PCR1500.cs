/*
 * Drives an Icom PCR receiver over a serial port, with a background thread that owns the link.
 * Configure must run before Open, because Open reads the port name from the stored settings. Open
 * then builds the capabilities, opens the port and starts TheLoop. TheLoop keeps resetting and
 * initialising the radio until it answers, then parses status replies into _Busy and _Signal,
 * which GetStatus returns. SetTuning and SetOption store their values in fields and send commands,
 * locked on COM, only while online. The loop replays the stored values after every reset. PCR1500
 * only changes the starting baud rate and the upper frequency limit.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Text;
using URadioServer;
using URadioServer.Radio;
using UCIS.Util;

namespace Radio.Icom
{
	public class PCR1000 : IPluginSettings, IReceiver
	{
		/// <summary>
		/// Field codes sent as hex after "J" by SetByte; for example, Volume 0x40 with value 128 is
		/// sent as "J4080".
		/// </summary>
		private enum eSetField : byte
		{
			Volume =		0x40,
			Squelch =		0x41,
			IfShift =		0x43,
			BFO =			0x4A,
			CTCSS =			0x51,
			AGC =			0x45,
			NoiseBlanker =	0x46,
			Attenuator =	0x47,
			VSC =			0x50,
		}

		/// <summary>
		/// The port doubles as the lock that guards _Online and command writes from caller threads,
		/// so SetTuning and SetOption need Open to have created it.
		/// </summary>
		private SerialPort COM = null;
		private Thread Worker = null;
		/// <summary>
		/// When true, SendCommand writes commands without the newline terminator; TheLoop clears it
		/// on every reset and sets it once output is active.
		/// </summary>
		private bool pFastMode = false;
		private bool _Online = false;

		protected ISettingsCollection _Configuration;

		private ulong _Frequency;
		private byte _Mode;
		private byte _Filter;
		private int _BaudRate;
		private byte _PCRModulation;
		private byte _PCRFilter;
		private bool _AGC;
		private bool _Attenuator;
		private bool _NoiseBlanker;
		private bool _VSC;

		private bool _Busy;
		private byte _Signal;
		private byte _Squelch;
		private byte _Volume;

		/// <summary>
		/// Set by Close and polled by the worker in both its outer and inner loops.
		/// </summary>
		private bool _Closing = false;

		public event EventHandler CapabilitiesChanged;
		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		public virtual UserSetting[] GetSettings()
		{
			return new UserSetting[] {
				UserSetting.NewSelectText("Radio.Icom.PCR.ComPort", SerialPort.GetPortNames())
			};
		}

		/// <summary>
		/// Starts at 9600 baud; the loop later moves the link to 38400 itself.
		/// </summary>
		public PCR1000() : this(9600) {
		}

		protected PCR1000(int Baudrate)
		{
			_BaudRate = Baudrate;
			_Online = false;
			Capabilities = new ReceiverCapabilities();
		}

		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}

		/// <summary>
		/// The new port name falls back to the older key; if both are empty, PortName keeps the
		/// SerialPort default. _Online stays false here until the worker finishes initialising.
		/// </summary>
		public void Open()
		{
			SetCapabilities(Capabilities);

			AvailableModes = ArrayUtil.ToArray(Capabilities.Modes.Keys);
			AvailableFilters = new byte[] { 3, 6, 15, 50, 230 };
			
			string ComPort = _Configuration.GetItem("Radio.Icom.PCR.ComPort", "");
			// check for old PCR1000 naming scheme
			if (string.IsNullOrEmpty(ComPort))
				ComPort = _Configuration.GetItem("Radio.Icom.PCR1000.ComPort", "");
			
			COM = new SerialPort();
			if (!string.IsNullOrEmpty(ComPort)) {
				COM.PortName = ComPort;
			}
			
			COM.BaudRate = _BaudRate;
			COM.DataBits = 8;
			COM.Handshake = Handshake.None;
			COM.DtrEnable = true;
			COM.RtsEnable = true;
			
			COM.Parity = Parity.None;
			COM.Encoding = Encoding.ASCII;
			COM.StopBits = StopBits.One;
			COM.WriteTimeout = 200;
			COM.NewLine = "\n";

			COM.Open();

			_Closing = false;
			Worker = new Thread(new ThreadStart(TheLoop));
			Worker.Start();
		}

		/// <summary>
		/// Waits at most 5 s for the worker, which checks _Closing only between reads that can each
		/// block for up to 500 ms; the worker's finally block closes the port.
		/// </summary>
		public void Close()
		{
			_Closing = true;
			if (Worker != null) Worker.Join(5000);
			_Online = false;
		}

		#region PCR1000 communication again

		protected virtual void SetCapabilities(ReceiverCapabilities Capabilities)
		{
			Capabilities.Filters.Clear();
			Capabilities.Filters.Add(3, "3kHz");
			Capabilities.Filters.Add(6, "6kHz");
			Capabilities.Filters.Add(15, "15kHz");
			Capabilities.Filters.Add(50, "50kHz");
			Capabilities.Filters.Add(230, "230kHz");

			Capabilities.Modes.Clear();
			Capabilities.Modes.Add((byte)EModulation.AM, "AM");
			Capabilities.Modes.Add((byte)EModulation.NFM, "NFM");
			Capabilities.Modes.Add((byte)EModulation.WFM, "WFM");
			Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, "USB");
			Capabilities.Modes.Add((byte)EModulation.CW, "CW");

			Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(10000, MaxFrequency) };

			Capabilities.Options = new ReceiverOptions[] {
						ReceiverOptions.AGC,
						ReceiverOptions.Attenuator,
						ReceiverOptions.Filter,
						ReceiverOptions.Frequency,
						ReceiverOptions.IfShift,
						ReceiverOptions.Mode,
						ReceiverOptions.NoiseBlanker,
						ReceiverOptions.Signal,
						ReceiverOptions.Squelch,
						ReceiverOptions.Volume,
						ReceiverOptions.VSC
						};
		}

		/// <summary>
		/// Returns the filter widths allowed for a mode; any unlisted mode is rewritten to AM
		/// through the ref parameter.
		/// </summary>
		protected virtual byte[] CheckModeAndFilters(ref byte mode)
		{
			switch ((EModulation)mode)
			{
				case EModulation.AM:
					return new byte[] { 3, 6, 15, 50 };
				case EModulation.CW:
					return new byte[] { 3, 6 };
				case EModulation.LSB:
					return new byte[] { 3, 6, 50 };
				case EModulation.NFM:
					return new byte[] { 6, 15, 50 };
				case EModulation.USB:
					return new byte[] { 3, 6, 50 };
				case EModulation.WFM:
					return new byte[] { 50, 230 };
				default:
					mode = (byte)EModulation.AM;
					return new byte[] { 3, 6, 15, 50 };
			}
		}

		protected virtual ulong MaxFrequency
		{
			get { return 1300000000; } // 1.3 GHz
		}

		/// <summary>
		/// Zero arguments keep the current value, and the frequency is clamped to 10
		/// kHz..MaxFrequency; for example, 5000 becomes 10000.
		/// </summary>
		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			if (frequency == 0) frequency = _Frequency;
			if (mode == 0) mode = _Mode;
			if (filter == 0) filter = _Filter;

			if (frequency > MaxFrequency) {	// max. frequency
				frequency = MaxFrequency;
			} else if (frequency < 10000) {	// min. frequency
				frequency = 10000;
			}

			// AvailableFilters is recomputed, and listeners are told, only when the mode changes;
			// the first call after Open has _Mode 0, so it always takes this branch.
			if (mode == 0 || mode != _Mode) {
				AvailableFilters = CheckModeAndFilters(ref mode);
				if (AvailableModesChanged != null) {
					AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
				}
			}

			// Modulation values used by the PCR1000
			switch (mode)
			{
				case (byte)EModulation.AM:
					_PCRModulation = 2;
					break;
				case (byte)EModulation.CW:
					_PCRModulation = 3;
					break;
				case (byte)EModulation.LSB:
					_PCRModulation = 0;
					break;
				case (byte)EModulation.NFM:
					_PCRModulation = 5;
					break;
				case (byte)EModulation.USB:
					_PCRModulation = 1;
					break;
				case (byte)EModulation.WFM:
					_PCRModulation = 6;
					break;
				case (byte)EModulation.LSB_A:
					_PCRModulation = 7;
					break;
				case (byte)EModulation.USB_A:
					_PCRModulation = 8;
					break;
				default:
					return Result.ERR_Unknown;
			}

			// Find the filter value that is closest and supported
			byte bestMatch = 0;
			foreach (byte v in AvailableFilters) {
				if (bestMatch == 0 || (Math.Abs(filter - v) < Math.Abs(filter - bestMatch))) {
					bestMatch = v;
				}
			}
			filter = bestMatch;

			// Filter values used by the PCR1000
			switch (filter)
			{
				case 3:
					_PCRFilter = 0;
					break;
				case 6:
					_PCRFilter = 1;
					break;
				case 15:
					_PCRFilter = 2;
					break;
				case 50:
					_PCRFilter = 3;
					break;
				case 230:
					_PCRFilter = 4;
					break;
				default:
					return Result.ERR_Unknown;
			}

			// The values are stored before the online check, so an offline call still takes effect
			// when TheLoop replays them after its next reset.
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;
			lock (COM)
			{
				if (!_Online) return Result.ERR_Offline;

				// Ten-digit Hz, two-digit mode, two-digit filter; 100 MHz WFM at 230 kHz sends
				// "K00100000000060400".
				SendCommand("K0" + frequency.ToString("0000000000") + _PCRModulation.ToString("00") + _PCRFilter.ToString("00") + "00");
			}

			return Result.OK;
		}

		public byte[] AvailableFilters { get; private set; }

		public byte[] AvailableModes { get; private set; }

		public ReceiverCapabilities Capabilities { get; private set; }

		/// <summary>
		/// Values are stored for replay by TheLoop, except IfShift, which is sent but not kept.
		/// Boolean options are clamped to 1 and written back through the ref parameter.
		/// </summary>
		public virtual Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			eSetField Field = 0;

			switch (Option)
			{
				case ReceiverOptions.Volume:
					Field = eSetField.Volume;
					_Volume = Value;
					break;
				case ReceiverOptions.Squelch:
					Field = eSetField.Squelch;
					_Squelch = Value;
					break;
				case ReceiverOptions.IfShift:
					Field = eSetField.IfShift;
					break;
				case ReceiverOptions.AGC:
					Field = eSetField.AGC;
					if (Value > 1) Value = 1;
					_AGC = Value != 0;
					break;
				case ReceiverOptions.Attenuator:
					Field = eSetField.Attenuator;
					if (Value > 1) Value = 1;
					_Attenuator = Value != 0;
					break;
				case ReceiverOptions.NoiseBlanker:
					Field = eSetField.NoiseBlanker;
					if (Value > 1) Value = 1;
					_NoiseBlanker = Value != 0;
					break;
				case ReceiverOptions.VSC:
					Field = eSetField.VSC;
					if (Value > 1) Value = 1;
					_VSC = Value != 0;
					break;
				default:
					return Result.ERR_Func;
			}

			lock (COM)
			{
				if (!_Online) return Result.ERR_Offline;

				SetByte(Field, Value);
			}

			return Result.OK;
		}

		/// <summary>
		/// Returns the values the worker last parsed and reports OK whether or not the radio is
		/// online.
		/// </summary>
		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = _Online;
			SquelchOpen = _Busy;
			Signal = _Signal;

			return Result.OK;
		}

		/// <summary>
		/// Two uppercase hex digits, so 10 becomes "0A".
		/// </summary>
		private string GetHexByte(byte Value)
		{
			return Value.ToString("x2").ToUpper();
		}

		private void SetBoolean(eSetField Field, bool Value)
		{
			SetByte(Field, Value ? (byte)1 : (byte)0);
		}

		private void SetByte(eSetField Field, byte Value)
		{
			SendCommand("J" + GetHexByte((byte)Field) + GetHexByte(Value));
		}

		/// <summary>
		/// Offsets by 128 so that -128..127 maps to 0..255; for example, -1 is sent as 127.
		/// </summary>
		private void SetByte(eSetField Field, sbyte Value)
		{
			SetByte(Field, (byte)(Value + 128));
		}

		/// <summary>
		/// Any failed handshake step uses continue to restart from the reset at the top. An
		/// exception ends the thread for good, and the finally block closes the port.
		/// </summary>
		private void TheLoop()
		{
			bool InitRead = true;

			try
			{
				while (true)
				{
					if(_Closing) return;
					Console.WriteLine("PCR1000: Reset");
					
					lock (COM)
						_Online = false;
					
					pFastMode = false;
					COM.BaudRate = _BaudRate;
					Thread.Sleep(50);
					DiscardReadBuffer();
					// test a few different baudrates
					SendCommand("H100");
					Thread.Sleep(10);
					SendCommand("H1?");
					// With no reply at the configured rate, "H100" is sent at each listed rate so
					// the radio receives it at whichever rate it uses. The check is then retried
					// at the configured rate with a wider 64-character window.
					if (!FindString("H100"))
					{
						// invalid baudrate, try all common rates
						foreach (int rate in new int[] { 300, 1200, 4800, 9600, 19200, 38400 })
						{
							COM.BaudRate = rate;
							SendCommand("H100");
							Thread.Sleep(50);
						}
						// restore user configured baudrate
						COM.BaudRate = _BaudRate;
						// final try to get in CI-V mode
						DiscardReadBuffer();
						SendCommand("H1?");
						if (!FindString("H100", 64)) continue;
					}
					Console.WriteLine("PCR1000: Initialize");
					
					DiscardReadBuffer();
					SendCommand("H101");
					if (!FindString("G00")) continue;

					// The port switches to 38400 only after the 50 ms pause lets this command go
					// out at the old rate, and the "H101" check then confirms the link works at
					// the new rate.
					SendCommand("G105");
					Thread.Sleep(50);
					COM.BaudRate = 38400;
					DiscardReadBuffer();
					
					SendCommand("H1?");
					if (!FindString("H101")) continue;

					// Runs only on the first successful pass, because InitRead is cleared before
					// any reads. It ends by sending "H100" and restarting, so a second full
					// initialisation follows.
					if (InitRead)
					{
						Console.WriteLine("PCR1000: Reading EEPROM...");
						InitRead = false;
						SendCommand("GC01");
						if (!FindString("G001")) continue;
						SendCommand("GCF0");
						if (!FindString("G001")) continue;
						byte[] eeprom = new byte[128];
						bool eepromComplete = true;
						for (int addr = 0; addr < eeprom.Length; addr++)
						{
							string addrHex = addr.ToString("X2");
							SendCommand("LD0" + addrHex + "?");
							if (!FindString("LD0" + addrHex)) { eepromComplete = false; break; }
							string hex = ReadString(2);
							// A reply that is not hex, including the NUL string ReadString returns
							// on a timeout, makes byte.Parse throw, which ends the worker through
							// the outer catch.
							eeprom[addr] = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
						}
						Logger.LogA("PCR1000 EEPROM data (1): " + BitConverter.ToString(eeprom, 0, 64).Replace("-", ""));
						Logger.LogA("PCR1000 EEPROM data (2): " + BitConverter.ToString(eeprom, 64, 64).Replace("-", ""));
						string storedData = _Configuration.GetItem("Radio.Icom.PCR.EEPROMData", string.Empty);
						string readData = BitConverter.ToString(eeprom).Replace("-", "");
						// The dump is saved only when none is stored and all 128 bytes were read.
						// Otherwise it is compared case-insensitively, and bytes left unread stay
						// zero.
						if (string.IsNullOrEmpty(storedData)) { if (eepromComplete) _Configuration["Radio.Icom.PCR.EEPROMData"] = readData; }
						else if (!storedData.Equals(readData, StringComparison.OrdinalIgnoreCase)) Logger.LogA("PCR1000 EEPROM data has changed, possibly corrupt!");
						SendCommand("H100");
						continue;
					}

					SendCommand("H1?");
					if (!FindString("H101")) continue;
					
					// Activate output
					SendCommand("G301");

					pFastMode = true;

					// Replays the last tuning and settings so the radio matches earlier SetTuning
					// and SetOption calls across resets.
					SendCommand("K0" + _Frequency.ToString("0000000000") + _PCRModulation.ToString("00") + _PCRFilter.ToString("00") + "00");

					SetByte(eSetField.Volume, _Volume);
					SetByte(eSetField.Squelch, _Squelch);

					SetBoolean(eSetField.AGC, _AGC);
					SetBoolean(eSetField.NoiseBlanker, _NoiseBlanker);
					SetBoolean(eSetField.Attenuator, _Attenuator);
					SetBoolean(eSetField.VSC, _VSC);

					SendCommand("LD82000");

					// From here on, calls from other threads actually send their commands.
					lock (COM) _Online = true;

					// Counts consecutive unrecognised reads. With nothing arriving, each miss
					// costs a 500 ms timeout, so "H1?" polling starts after about 30 s and a full
					// reset follows at about 60 s.
					int c = 0;
					while (!_Closing)
					{
						bool receptOK = false;

						char recvdChar = ReadChar();
						switch (recvdChar)
						{
							case 'G':
								recvdChar = ReadChar();
								if (recvdChar == '0')
								{
									receptOK = ReadString(2) == "00";
								}
								break;
							case 'H':
								recvdChar = ReadChar();
								switch (recvdChar)
								{
									case '1':
										receptOK = ReadString(2) == "01";
										break;
									case '9':
										ReadString(2);
										receptOK = true;
										break;
								}
								break;
							case 'I':
								recvdChar = ReadChar();
								switch (recvdChar)
								{
									case '0':
										byte flags = 0;
										receptOK = byte.TryParse(ReadString(2), System.Globalization.NumberStyles.HexNumber, null, out flags);
										// Bit 0 of the two hex digits becomes _Busy, which
										// GetStatus reports as SquelchOpen.
										if (receptOK) _Busy = (flags & 0x01) != 0;
										break;
									case '1':
										byte signal;
										receptOK = byte.TryParse(ReadString(2), System.Globalization.NumberStyles.HexNumber, null, out signal);
										if (receptOK) _Signal = signal;
										break;
									case '2': // AGC
										receptOK = true;
										break;
									case '3': // Squelch threshold
										ReadChar(); ReadChar();
										receptOK = true;
										break;
								}
								break;
							case 'N':
								recvdChar = ReadChar();
								if (recvdChar == 'E')
								{
									// The two-character field and the 32-character field are read
									// and discarded.
									ReadString(2);
									ReadString(32);
									receptOK = true;
								}
								break;
						}

						c++;
						if (receptOK)
						{
							c = 0;
						}
						else
						{
							if (c > 120)
							{
								break;
							}
							else if (c > 60)
							{
								lock (COM) SendCommand("H1?");
							}
						}
					}
					
				}
			}
			catch (Exception E)
			{
				Logger.LogA("PCR1000.TheLoop: Exception: " + E.ToString());
			}
			finally
			{
				Console.WriteLine("PCR1000: Closing port");
				lock (COM)
				{
					try { if (_Online) SendCommand("H100"); }
					catch { } // the port is closed below either way
					COM.Close();
					_Online = false;
				}
			}
		}

		/// <summary>
		/// Pauses 10 ms after each write to space out the commands.
		/// </summary>
		protected void SendCommand(string D)
		{
			if (pFastMode)
			{
				COM.Write(D);
			}
			else
			{
				COM.WriteLine(D);
			}
			Thread.Sleep(10);
		}

		/// <summary>
		/// A read that times out stays pending, and the next ReadBytes call waits on that same
		/// read. While it is pending, the count asked for by later calls is ignored.
		/// </summary>
		private IAsyncResult asyncreadhandle;

		private byte[] ReadBytes(int count)
		{
			byte[] buffer;
			if (asyncreadhandle == null)
			{
				buffer = new byte[count];
				asyncreadhandle = COM.BaseStream.BeginRead(buffer, 0, count, null, buffer);
			}

			if (!asyncreadhandle.IsCompleted && !asyncreadhandle.AsyncWaitHandle.WaitOne(500, false))
			{
				return null;
			}

			int readCount = COM.BaseStream.EndRead(asyncreadhandle);
			buffer = (byte[])asyncreadhandle.AsyncState;
			asyncreadhandle = null;

			// BeginRead may deliver fewer bytes than asked, so the buffer is trimmed to what
			// arrived.
			if (readCount != buffer.Length) Array.Resize<byte>(ref buffer, readCount);
			return buffer;
		}

		/// <summary>
		/// A completed pending read is ended and its bytes dropped; an incomplete one stays pending
		/// and may still deliver old bytes later.
		/// </summary>
		private void DiscardReadBuffer()
		{
			if (asyncreadhandle == null)
			{
				COM.DiscardInBuffer();
				return;
			}
			if (asyncreadhandle.IsCompleted)
			{
				COM.BaseStream.EndRead(asyncreadhandle);
				asyncreadhandle = null;
			}
			COM.DiscardInBuffer();
		}

		private char ReadChar()
		{
			byte[] buffer = ReadBytes(1);
			// 0xFFFF is the timeout marker, and it matches none of the characters TheLoop looks
			// for.
			if (buffer == null) return (char)0xFFFF;
			return (char)buffer[0];
		}

		private string ReadString(int length)
		{
			string read = "";
			while (read.Length < length)
			{
				byte[] buffer = ReadBytes(length - read.Length);
				// On a timeout, the whole result becomes NULs of the requested length and any
				// partial text is dropped, so it never equals an expected reply.
				if (buffer == null || buffer.Length == 0) return new string((char)0, length);
				read += Encoding.ASCII.GetString(buffer);
			}
			return read;
		}

		private bool FindString(string SearchFor)
		{
			return FindString(SearchFor, 16);
		}

		/// <summary>
		/// Scans the input for SearchFor and must finish the match within MaxChars reads. After a
		/// mismatch, a character equal to the first one restarts the match, so "H1H100" still finds
		/// "H100".
		/// </summary>
		private bool FindString(string SearchFor, int MaxChars)
		{
			int n = 0;
			int x = 0;
			while (n < SearchFor.Length)
			{
				char C = ReadChar();
				if (C == 0xFFFF) return false;
				if (C != SearchFor[n++]) n = (C == SearchFor[0]) ? 1 : 0;
				if (x >= MaxChars) return false;
				x++;
			}
			return true;
		}

		public Result ChangeRadioText()
		{
			return Result.ERR_Func;
		}

		public string RadioText
		{
			get { return null; }
		}

		#endregion
	}

	/// <summary>
	/// Starts at 38400 baud. Because Bands is built from the virtual MaxFrequency, the band's upper
	/// edge becomes 3299999000 Hz while the rest of the capabilities match the base class.
	/// </summary>
	public class PCR1500 : PCR1000
	{
		public PCR1500() : base(38400) { }

		protected override void SetCapabilities(ReceiverCapabilities Capabilities)
		{
			base.SetCapabilities(Capabilities);
		}

		protected override ulong MaxFrequency
		{
			get
			{
				return 3299999000; // 3.3 GHz
			}
		}
	}
}
