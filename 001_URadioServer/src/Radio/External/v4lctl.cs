using System;
using System.Diagnostics;
using System.Globalization;
using URadioServer;
using URadioServer.Radio;

namespace Radio.External
{
	/// <summary>
	/// Video 4 linux control interface driver for the URadio Server
	/// </summary>
	public class v4lctl : IPluginSettings, IReceiver
	{
		private bool _Online;
		private bool _Mono = false;
		private decimal _Frequency = 0;
		private byte _Signal = 0;
		private string _V4L_RadioDevice;
		private string _V4L_VideoDevice;
		private string _V4L_Path;

		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		private EModulation _Mode = EModulation.WFM;

		/// <summary>
		/// Initializes a new instance of the <see cref="v4lctl"/> class.
		/// </summary>
		public v4lctl()
		{
			AvailableFilters = new byte[0];
			AvailableModes = new byte[0];
			Capabilities = new ReceiverCapabilities();
			Capabilities.Bands = new FrequencyRange[0];
			_Online = false;
		}
		
		public UserSetting[] GetSettings()
		{
			return new UserSetting[] {
				UserSetting.NewText("Radio.External.V4L.Path", "v4l2-ctl"),
				UserSetting.NewText("Radio.External.V4L.RadioDevice", "/dev/radio0"),
				UserSetting.NewText("Radio.External.V4L.VideoDevice", "/dev/video0")
			};
		}

		/// <summary>
		/// The available filters. Only one.
		/// </summary>
		public byte[] AvailableFilters { get; private set; }

		/// <summary>
		/// The available modes.
		/// </summary>
		public byte[] AvailableModes { get; private set; }

		/// <summary>
		/// Gets the receiver capabilities. See the notes on the frequency range:
		/// Only one frequency band can be set (here). Use SetTuning to set the actual frequency.
		/// </summary>
		/// <value>The capabilities.</value>
		public ReceiverCapabilities Capabilities { get; private set; }

		/// <summary>
		/// Configures the specified config.
		/// </summary>
		/// <param name="Config">The config.</param>
		public void Configure(ISettingsCollection Config)
		{
			// load settings here
			_V4L_Path = Config.GetItem("Radio.External.V4L.Path", "fmio");
			_V4L_RadioDevice = Config.GetItem("Radio.External.V4L.RadioDevice", "/dev/radio0");
			_V4L_VideoDevice = Config.GetItem("Radio.External.V4L.VideoDevice", "/dev/video0");
		}

		/// <summary>
		/// Opens this instance.
		/// </summary>
		public void Open()
		{
			_Online = true;
			// set constant filter
			Capabilities.Filters.Add(50, "Default");
			AvailableFilters = new byte[] { 50 };

			// check the available modes
			if (_V4L_RadioDevice.Length > 0) Capabilities.Modes.Add((byte)EModulation.WFM, "FM radio");
			// Modes follow the configured devices, so an empty path leaves its mode out of
			// AvailableModes.
			if (_V4L_VideoDevice.Length > 0) Capabilities.Modes.Add((byte)EModulation.NFM, "TV audio");
			AvailableModes = new byte[Capabilities.Modes.Count];
			Capabilities.Modes.Keys.CopyTo(AvailableModes, 0);

			// assume the complete FM band (any kind of applicable frequency range will do)
			Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(65000000, 110000000) };
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public void Close()
		{
			_Online = false;
		}

		/// <summary>
		/// Starts the specified external application with the specified arguments.
		/// Will wait for max. one second, all default output will be redirected to the calling process.
		/// </summary>
		/// <param name="Args">The arguments.</param>
		/// <returns></returns>
		private Process ExtCallStart(string Args, bool RedirectOutput)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.Arguments = Args;
			startInfo.ErrorDialog = false;
			startInfo.FileName = _V4L_Path;
			startInfo.RedirectStandardOutput = true;
			startInfo.UseShellExecute = false;
			Process pr = Process.Start(startInfo);
			try
			{
				// Waits at most one second. The process may still be running when it is returned,
				// and ExtCallMultiLine kills it after reading.
				pr.WaitForExit(1000);
				return pr;
			}
			catch
			{
				pr.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Calls the external program with the specified arguments. The returned string contains the output to stdout.
		/// </summary>
		/// <param name="Args">The arguments.</param>
		/// <returns></returns>
		string[] ExtCallMultiLine(string Args)
		{
			using (Process pr = ExtCallStart(Args, true))
			{
				string[] Output = new string[4];
				// Exactly four lines are read. ReadLine yields null once the output ends, and
				// Update skips those nulls.
				for (int n = 0; n < 4; n++) Output[n] = pr.StandardOutput.ReadLine();
				if (!pr.HasExited) pr.Kill();
				return Output;
			}
		}

		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <param name="Online">if set to <c>true</c> radio is online.</param>
		/// <param name="SquelchOpen">if set to <c>true</c> the squelch is open.</param>
		/// <param name="Signal">The signal.</param>
		/// <returns></returns>
		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = _Online;
			if (_Online)
			{
				// Runs the external tool on every status poll. Nothing is read until a frequency
				// has been set, so Signal keeps its last value.
				Update(false);
				Signal = _Signal;
				// There is no squelch here, so it is always reported open.
				SquelchOpen = true;
				return Result.OK;
			}
			return Result.ERR_Offline;
		}

		void Update(bool tune)
		{
			// stupid check first
			if (_Frequency == 0) return;

			// Check to see what app and device to use
			string appargs = "";
			if (_Mode == EModulation.WFM && _V4L_RadioDevice.Length > 0)
			{
				// Quotes are stripped so the path cannot close the quoted argument early.
				appargs = "-d \"" + _V4L_RadioDevice.Replace("\"", "") + "\" " + appargs;
				_Mode = EModulation.WFM;
			}
			else if (_Mode == EModulation.NFM && _V4L_VideoDevice.Length > 0)
			{
				appargs = "-d \"" + _V4L_VideoDevice.Replace("\"", "") + "\" " + appargs;
				_Mode = EModulation.NFM;
			}
			else
			{
				// Any other mode, or a mode whose device path is empty, falls back to AM and
				// passes no -d, so the tool stays on its own default device.
				_Mode = EModulation.AM;
			}

			if (tune)
			{
				// -t and -f are sent only when tuning; status polls add just -F -T below.
				appargs += "-t " + (_Mono ? "mono" : "stereo") + " -f " + _Frequency.ToString(NumberFormatInfo.InvariantInfo);
			}
			appargs += " -F -T";

			string[] Values = ExtCallMultiLine(appargs);
			foreach (string val in Values)
			{
				if (val == null) continue;
				// Only the text between the first and second colon is used as the value.
				string[] parts = val.Split(new char[] { ':' });
				if (parts.Length < 2) continue;
				string valueText = parts[1].Trim();
				switch (parts[0].Trim())
				{
					case "Frequency":
						// The number runs from after the first '(' up to the next space, so "(98.5
						// MHz)" gives 98.5. A continue here moves on to the next output line.
						int x1 = valueText.IndexOf('(');
						if (x1 == -1) continue;
						int x2 = valueText.IndexOf(' ', x1);
						if (x2 == -1) continue;
						// extract the value
						decimal f;
						if (!decimal.TryParse(valueText.Substring(x1 + 1, x2 - x1 - 1), NumberStyles.Any, 
								NumberFormatInfo.InvariantInfo, out f)) continue;
						_Frequency = f;
						break;
					case "Signal strength/AFC":
						int p = valueText.IndexOf("%");
						if (p == -1) continue;
						int percent;
						if (!int.TryParse(valueText.Substring(0, p), out percent)) continue;
						// The percentage is scaled to 0..255 and clamped. For example, 50% gives
						// 50*255/100 = 127.
						_Signal = (byte)Math.Min(255, Math.Max(0, percent * 255 / 100));
						break;
					case "Current audio mode":
						_Mono = valueText == "mono";
						break;
				}
			}
		}

		/// <summary>
		/// Sets an option. See ReceiverOptions enumaration for all possible options. Only 
		/// StereoMono can be used here.
		/// </summary>
		/// <param name="Option"></param>
		/// <param name="Value"></param>
		/// <returns></returns>
		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			if (_Online == false) return Result.ERR_Offline;

			switch (Option)
			{
				case ReceiverOptions.StereoMono:
					// Zero selects mono and any other value stereo; the change is applied by
					// retuning.
					_Mono = (Value == 0);
					Update(true);
					return Result.OK;

				default:
					return Result.ERR_Func;
			}
		}

		/// <summary>
		/// Sets the tuning.
		/// </summary>
		/// <param name="frequency">The frequency.</param>
		/// <param name="mode">The mode.</param>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			if (_Online == false) return Result.ERR_Offline;

			if (mode > 0) _Mode = (EModulation)mode;
			// The receiver works in hertz and the tool in megahertz. For example, 98500000 becomes
			// 98.5, and Update writes it with a dot through the invariant culture. A zero
			// frequency or mode keeps the current value.
			if (frequency > 0) _Frequency = frequency / 1000000m;
			Update(true);

			filter = 50;
			mode = (byte)_Mode;

			// Reports what the tool read back after tuning, converted to hertz again, so the
			// caller sees the frequency that was actually set.
			frequency = (ulong)(_Frequency * 1000000);

			return Result.OK;
		}
		
		/// <summary>
		/// Specifies that the Display Text should be changed
		/// </summary>
		/// <returns></returns>
		public Result ChangeRadioText()
		{
			return Result.ERR_Func;
		}

		/// <summary>
		/// Gets the Radio Text, if available
		/// </summary>
		public string RadioText
		{
			get { return null; }
		}
	}
}
