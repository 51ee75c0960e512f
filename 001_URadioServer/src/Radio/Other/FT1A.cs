/*
 * Drives a receiver over a 2400-baud serial line using short ASCII commands framed by "$" and "*".
 * GetStatus is the only method that sets _Online to true, and SetOption and SetTuning refuse to
 * act while offline, so a status poll must succeed first. Each setting command is followed by
 * reading one reply byte before anything else is sent. The capabilities advertise one WFM mode, an
 * 87.5–108 MHz band and two filter values.
 */
using System;
using System.Threading;
using System.IO.Ports;
using URadioServer;
using URadioServer.Radio;
using EMode = URadioServer.Radio.EModulation;
using System.Text;

namespace Radio.Other
{
	public class FT1A : IReceiver, IPluginSettings
	{
		#region IPluginSettings Members
		public UserSetting[] GetSettings()
		{
			return new UserSetting[] {
				UserSetting.NewSelectText("Radio.Other.FT1A.ComPort", System.IO.Ports.SerialPort.GetPortNames()),
			};
		}
		#endregion

		#region fields
		SerialPort COM;


		private byte[] _AvailableModes;
		private byte[] _AvailableFilters;
		private ReceiverCapabilities _Capabilities;

		private ISettingsCollection _Configuration;

		private bool _Online;
		private ulong _Frequency;
		private byte _Filter;


		#endregion

		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		#region IReceiver Interface
		public FT1A()
		{
			_Capabilities = new ReceiverCapabilities();
			// original capabilities
			_Capabilities.Bands = new[]{ new FrequencyRange(87500000UL, 108000000UL) };
			// capabilities fixed for the device
			_Capabilities.Modes.Clear();
			_Capabilities.Modes.Add((byte)EMode.WFM, "WFM");
			_Capabilities.Filters.Clear();
			this._Capabilities.Filters.Add(50, "50 kHz");
			this._Capabilities.Filters.Add(230, "80 kHz");
			_Capabilities.Options = new[] { ReceiverOptions.Attenuator, ReceiverOptions.Filter, ReceiverOptions.Frequency,
				ReceiverOptions.Signal, ReceiverOptions.StereoMono };

			_AvailableFilters = new byte[] { 50, 230 };
			_AvailableModes = new byte[] { (byte)EMode.WFM };
		}

		public byte[] AvailableFilters
		{
			get { return _AvailableFilters; }
		}

		public byte[] AvailableModes
		{
			get { return _AvailableModes; }
		}

		public ReceiverCapabilities Capabilities
		{
			get { return _Capabilities; }
		}

		public void Configure(ISettingsCollection Config)
		{
			_Configuration = Config;
		}

		public void Open()
		{
			COM = new SerialPort();
			
			if(COM.IsOpen)
				COM.Close();
			COM.PortName = _Configuration["Radio.Other.FT1A.ComPort"];
			COM.BaudRate = 2400;
			COM.DataBits = 8;
			COM.Handshake = Handshake.None;
			COM.DtrEnable = false;
			COM.RtsEnable = false;
			COM.Parity = Parity.None;
			COM.ReadBufferSize = 16;
			COM.WriteBufferSize = 32;
			COM.Encoding = Encoding.ASCII;
			COM.StopBits = StopBits.One;
			COM.WriteTimeout = 1000;
			// With a 500 ms read timeout, a missing reply byte or status terminator raises
			// TimeoutException, which the callers here do not catch except in GetStatus.
			COM.ReadTimeout = 500;
			COM.Open();
		}

		public void Close()
		{
			COM.Close();
			COM.Dispose();
		}

		/// <summary>
		/// Always returns OK and reports communication problems only through Online. SquelchOpen is
		/// set to true whenever a reading parses.
		/// </summary>
		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			COM.DiscardInBuffer();
			COM.Write("$FGS*");
			try
			{
				String s=COM.ReadTo("!");
				if(s==null||s.Length==0)
				{
					// Logs only on the change from online to offline, so a dead link does not log
					// on every poll.
					if(_Online) Logger.LogA("Radio.FT1A.GetStatus: Read Nothing or Empty string");
					_Online=false;
				}else
				{
 					// The reading is scaled by 2.55 and capped at 255. A reading of 40 gives 102,
 					// and 100 or more gives 255.
 					Signal=(byte)Math.Min(255,Int32.Parse(s)*2.55);
 					SquelchOpen=true;
					_Online=true;
				}
			}
			catch(Exception e)
			{
				if(_Online) Logger.LogA(e);
				_Online=false;
			}
			// Discards pending output, waits 250 ms, then discards whatever has arrived, so the
			// next poll starts with an empty input buffer.
			if(!_Online){
				// loss of sync / communication
				COM.DiscardOutBuffer();
				Thread.Sleep(250);
				COM.DiscardInBuffer();
			}
			Online=_Online;
			return Result.OK;
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			if(!_Online) return Result.ERR_Offline;
			// Only Attenuator and StereoMono are handled; every other option returns ERR_Func.
			switch(Option)
			{
				case ReceiverOptions.Attenuator:
					if(Value==0) COM.Write("$FSS*");
					else COM.Write("$FSM*");
					COM.ReadByte();
					return Result.OK;
				case ReceiverOptions.StereoMono:
					if(Value!=0) COM.Write("$FSS*");
					else COM.Write("$FSM*");
					COM.ReadByte();
					return Result.OK;
			}
			return Result.ERR_Func;
		}

		public Result SetTuning(ref UInt64 frequency, ref byte mode, ref byte filter)
		{
			if(!_Online) return Result.ERR_Offline;

			mode=(byte)EMode.WFM;
			// A filter of 0, or the one already set, sends nothing. A value below 60 selects 50,
			// and anything else selects 230. _Filter starts at 0, so the reported filter stays 0
			// until one is set.
			if(filter>0&&filter!=_Filter)
			{
				if(filter<60)
				{
					COM.Write("$FSN*");
					_Filter=50;
				}
				else
				{
					COM.Write("$FSW*");
					_Filter=230 ;
				}
				COM.ReadByte();
			}
			filter=_Filter;
			if(frequency>0)
			{
				// clip out of bounds frequencies into correct tuning range
				if (frequency < 87500000) 	frequency = 87500000;
				if (frequency > 108000000) 	frequency = 108000000;
				// round down to 10kHz grid
				UInt32 Freq=(UInt32)(frequency/10000);
				_Frequency=Freq*10000;

				COM.Write("$FTS");
				COM.Write(Freq.ToString("00000"));
				COM.Write("*");
				COM.ReadByte();
			}
			frequency=_Frequency;
			return Result.OK;
		}

		Result IReceiver.ChangeRadioText()
		{
			return Result.ERR_Func;
		}

		string IReceiver.RadioText
		{
			get { return null; }
		}
		#endregion
	}
}
