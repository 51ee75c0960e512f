/*
 * Streams demodulated audio from an external rtl_fm process into the server's audio pipeline while
 * also acting as a receiver. Open starts a worker thread that idles until a processor attaches to
 * the nested AudioHandler. It then launches the program with arguments built from the current
 * frequency, mode and filter, and forwards its standard output to the processors. SetTuning only
 * records values and raises the restart flag; the worker sees it between reads, kills the process
 * and relaunches it with new arguments.
 */
namespace Radio.External
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;

	using URadioServer;
	using URadioServer.Radio;

	class rtl_fm : IPluginSettings, IReceiver, IHasAudioRecorder
	{
		/// <summary>
		/// Fixes the format to mono at 22050 Hz; RTLFMSetup passes this rate with -r, so the raw
		/// output can go straight to DataRead as 16-bit samples.
		/// </summary>
		private class AudioHandler : AudioRecorder
		{
			public AudioHandler()
			{
				Channels = 1;
				SampleRate = 22050;
			}

			public override void Close()
			{
				//NOP
			}

			/// <summary>
			/// True only while at least one processor is attached; the worker launches and keeps
			/// rtl_fm only while this holds.
			/// </summary>
			new public bool Enabled { get { return base.Activate; } }

			public void HandleData(byte[] data, int length)
			{
				DataRead(data, length);
			}
		}


		#region private fields
		private string _RTLFM_Device;
		private string _RTLFM_Path;
		private UInt64 frequency;
		private byte filter;
		private byte mode;
		/// <summary>
		/// Set by Open and by any change in SetTuning, cleared by RTLFMSetup; while set, the
		/// worker's read loop exits so the process is relaunched.
		/// </summary>
		private bool restart;
		private bool closed;
		private bool running;
		private Thread thread;
		AudioHandler audio;
		#endregion
		
		public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		public rtl_fm()
		{
			AvailableFilters = new byte[4]{ 15,50,85,120 };
			AvailableModes = new byte[5] { (byte)EModulation.AM, (byte)EModulation.WFM, (byte)EModulation.FM, (byte)EModulation.LSB, (byte)EModulation.USB };
			Capabilities = new ReceiverCapabilities();
			Capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Frequency,ReceiverOptions.Mode,ReceiverOptions.Filter };
			Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(0ul,2400000000ul) };
			Capabilities.Filters.Add(15, "15kHz");
			Capabilities.Filters.Add(50, "50kHz");
			Capabilities.Filters.Add(85, "85kHz");
			Capabilities.Modes.Add((byte)EModulation.AM, "AM");
			Capabilities.Modes.Add((byte)EModulation.WFM, "WFM");
			Capabilities.Modes.Add((byte)EModulation.FM, "FM");
			Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
			Capabilities.Modes.Add((byte)EModulation.USB, "USB");
			audio = new AudioHandler();
		}


		#region IReceiver interface
		public UserSetting[] GetSettings()
		{
			return new UserSetting[] { 
				UserSetting.NewText("Radio.External.RTLFM.Path","fmio"),
				UserSetting.NewText("Radio.External.RTLFM.Driver","default")
			};
		}

		public Byte[] AvailableFilters { get; private set; }

		public Byte[] AvailableModes { get; private set; }

		public ReceiverCapabilities Capabilities { get; private set; }

		public void Configure(ISettingsCollection Config)
		{
			_RTLFM_Path = Config.GetItem("Radio.External.RTLFM.Path", "rtl_fm");
			_RTLFM_Device = Config.GetItem("Radio.External.RTLFM.Driver",string.Empty);
		}

		public void Open()
		{
			closed = false;
			restart = true;
			thread = new Thread(WorkerProc);
			thread.Start();
		}

		public void Close()
		{
			closed = true;
			if (thread != null)
			{
				if (thread.IsAlive)
				{
					// Gives the worker one second to leave its loop; a worker blocked in a read
					// may not return, hence the abort that follows.
					thread.Join(1000);
				}
				if (thread.IsAlive)
				{
					thread.Abort();
				}
				thread = null;
			}
		}

		/// <summary>
		/// Clears restart before building arguments, so a SetTuning arriving afterwards triggers
		/// another relaunch. Example: WFM at 100000000 Hz with filter 85 and no device gives "-M
		/// wbfm -f 100000000 -s 170000  -r 22050"; a device name is added as -d in quotes with its
		/// own quotes removed.
		/// </summary>
		private ProcessStartInfo RTLFMSetup()
		{
			restart = false;
			string modeName;
			switch (mode)
			{
				case (byte)EModulation.AM:
					modeName = "am"; break;
				case (byte)EModulation.WFM:
					modeName = "wbfm"; break;
				case (byte)EModulation.FM:
					modeName = "fm"; break;
				case (byte)EModulation.LSB:
					modeName = "lsb"; break;
				case (byte)EModulation.USB:
					modeName = "usb"; break;
				default:
					modeName = "fm";
					break;
			}
			return new ProcessStartInfo()
			{
				ErrorDialog = false,
				FileName = _RTLFM_Path,
				RedirectStandardOutput = true,
				UseShellExecute = false,
				Arguments = string.Format("-M {0} -f {1} -s {2} {3} -r {4}", modeName, frequency, filter * 2000, string.IsNullOrEmpty(_RTLFM_Device)?string.Empty:"-d \"" + _RTLFM_Device.Replace("\"", string.Empty) + "\"", audio.SampleRate)
			};
		}

		private void WorkerProc(object state)
		{
			running = true;
			while (!closed)
			{
				if (!audio.Enabled)
				{
					Thread.Sleep(100);
				}
				else
				{
					try
					{
						using (Process process = Process.Start(RTLFMSetup()))
						{
							try
							{
								using (Stream s = process.StandardOutput.BaseStream)
								{
									byte[] buffer = new byte[2048];
									// Leaves the loop when the last processor detaches or tuning
									// changes; the finally block then kills the process.
									while (audio.Enabled && !restart)
									{
										int read = s.Read(buffer, 0, buffer.Length);
										// Zero bytes means the process closed its output; pause
										// before the outer loop starts it again.
										if (read == 0)
										{
											running = false;
											Thread.Sleep(500);
											break;
										}
										running = true;
										audio.HandleData(buffer, read);
									}
								}
							}
							finally
							{
								if (!process.HasExited)
								{
									process.Kill();
								}
							}
						}
					}
					catch(Exception ex)
					{
						// A failed launch or read is logged and retried after 500 ms for as long
						// as a processor stays attached.
						Logger.LogA(ex);
						running = false;
						Thread.Sleep(500);
					}
				}
			}
		}

		public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			Online = running;
			Signal = 128;
			SquelchOpen = true;
			return Result.OK;
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			return Result.ERR_Func;
		}

		/// <summary>
		/// A frequency or filter of 0, or a mode outside the five supported, keeps the stored
		/// value, and the kept frequency and mode are written back to the caller. Frequency is
		/// capped at 2.4 GHz, filters below 15 become 15 and 230 becomes 85.
		/// </summary>
		public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			bool changed = false;
			if (frequency != 0)
			{
				if (frequency > 2400000000ul)
				{
					frequency = 2400000000ul;
				}
				if (frequency != this.frequency)
				{
					changed = true;
				}
				this.frequency = frequency;
			}
			else
			{
				frequency = this.frequency;
			}
			if (mode == (byte)EModulation.AM || mode == (byte)EModulation.FM || mode == (byte)EModulation.WFM || mode == (byte)EModulation.USB || mode == (byte)EModulation.LSB)
			{
				if (mode != this.mode)
				{
					changed = true;
				}
				this.mode = mode;
			}
			else
			{
				mode = this.mode;

			}
			if (filter != 0)
			{
				if (filter < 15)
				{
					filter = 15;
				}
				if (filter == 230)
				{
					filter = 85;
				}
				if (filter != this.filter)
				{
					changed = true;
				}
				this.filter = filter;
			}
			if (changed)
			{
				restart = true;
			}
			return Result.OK;
		}

		public Result ChangeRadioText()
		{
			return Result.ERR_Func;
		}
		public String RadioText { get { return null; } }

		#endregion
		public AudioRecorder AudioRecorder { get { return audio; } }
	}
}
