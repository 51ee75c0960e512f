using System;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace URadioServer {
	/// <summary>
	/// Runs lame as a child process: raw PCM goes to its stdin, and a worker thread reads MP3 from
	/// its stdout and forwards it.
	/// </summary>
	internal class LameAudioEncoder : AudioEncoder {
		private ProcessStartInfo EncoderStartInfo = new ProcessStartInfo();
		private Process AudioEncoderProcess;
		private Thread EncoderWorker;
		private bool AcceptInput = false;
		private bool Restart;
		private int AudioChannels;
		private int AudioSampleRate;

		/// <summary>
		/// Configures the Lame encoder process and starts the encoder worker thread.
		/// </summary>
		public override void Configure(AudioProcessor Processor) {
			base.Configure(Processor);

			//configure and start the encoder
			if (Environment.OSVersion.Platform == PlatformID.Unix) {
				// On Unix a lame binary in the working directory wins over one found on PATH.
				if (File.Exists("./lame"))
					EncoderStartInfo.FileName = "./lame"; //In case lame compiled but doesn't exist in the system path
				else
					EncoderStartInfo.FileName = "lame"; //Mono will primarily search the PATH for executables.
			} else {
				EncoderStartInfo.FileName = "lame.exe";
			}

			//Configure the encoder process
			EncoderStartInfo.RedirectStandardInput = true;
			EncoderStartInfo.RedirectStandardOutput = true;
			// Stderr is left alone, because a redirected stream that is never read can fill and
			// stall lame.
			EncoderStartInfo.RedirectStandardError = false;
			EncoderStartInfo.UseShellExecute = false;
			EncoderStartInfo.CreateNoWindow = true;
			// Placeholder format of 16-bit 44100 Hz mono. ProcessAudioBlock reconfigures as soon
			// as the real input differs.
			ConfigureEncoder(16, 44100, 1);

			//Execute it once to see if it will error
			using (AudioEncoderProcess = Process.Start(EncoderStartInfo)) {

				//Attempt to "shut it down" gracefully. We'll kill it if we need to below.
				AudioEncoderProcess.StandardInput.Close();
				// Closing stdin gives lame end of input; if it has not exited within 250 ms it is
				// killed.
				if (!AudioEncoderProcess.WaitForExit(250))
					AudioEncoderProcess.Kill();
			}
			AudioEncoderProcess = null;

			//Start the real thread
			EncoderWorker = new Thread(EncoderSub);
			EncoderWorker.Start();
		}

		private void ConfigureEncoder(int BitWidth, int NewSampleRate, int NumChannels) {
			System.Globalization.NumberFormatInfo nf = new System.Globalization.NumberFormatInfo();
			nf.NumberDecimalDigits = 3;
			nf.NumberDecimalSeparator = ".";
			nf.NumberGroupSeparator = "";

			AudioChannels = NumChannels;
			AudioSampleRate = NewSampleRate;
			// "- -" reads stdin and writes stdout; -r marks the input as raw little-endian PCM.
			string parameters = "- - -r --silent --little-endian";
			// Input rate in kHz, e.g. 44100 becomes "44.1".
			parameters += " -s " + (AudioSampleRate / 1000.0).ToString(nf);
			parameters += " --bitwidth " + BitWidth.ToString();
			parameters += " -q " + Quality.ToString() + " ";
			switch (BitrateMode) {
				case BitrateModes.CBR: parameters += "--cbr"; break;
				case BitrateModes.VBR: parameters += "--vbr-old"; break;
				case BitrateModes.VBR_NEW: parameters += "--vbr-new"; break;
				case BitrateModes.ABR: parameters += "--abr " + Bitrate.ToString(); break;
				default: throw new NotSupportedException("Bitrate mode " + BitrateMode.ToString() + " is not supported");
			}
			// ABR already carries its bitrate in --abr.
			if (BitrateMode != BitrateModes.ABR) parameters += " -b " + Bitrate.ToString();
			if (BitrateMode == BitrateModes.VBR || BitrateMode == BitrateModes.VBR_NEW) {
				parameters += " -B " + MaxBitrate.ToString();
				parameters += " -V " + VBRQuality.ToString();
			}
			if (LowPass > 0) parameters += " --lowpass " + (LowPass / 1000.0).ToString(nf);
			if (LowPassWidth > 0) parameters += " --lowpass-width " + (LowPassWidth / 1000.0).ToString(nf);
			// SampleRate is the output rate; 0 keeps the input rate.
			if (SampleRate > 0) parameters += " --resample " + (SampleRate / 1000.0).ToString(nf);
			switch (NumChannels) {
				case 1:
					parameters += " -m m";
					break;
				case 2:
					switch (Channels) { //output channels
						// -a downmixes the stereo input to mono.
						case ChannelModes.Mono: parameters += " -a -m m"; break;
						case ChannelModes.Stereo: parameters += " -m s"; break;
						default: parameters += " -m j"; break;
					}
					break;
				default:
					throw new NotSupportedException("Invalid number of channels (Audio.Channels setting): " + NumChannels.ToString());
			}
			EncoderStartInfo.Arguments = parameters; //done

			// Restart is set before stdin is closed, so the worker sees end of stream and starts
			// lame again with the new arguments instead of stopping.
			Restart = true;
			try {
				if (AudioEncoderProcess != null && !AudioEncoderProcess.HasExited)
					AudioEncoderProcess.StandardInput.Close(); //force an IOException in the encoder sub thread and cause a restart
			} catch { }
		}

		public override void Close() {
			// Input stops and Restart is cleared first, so the worker does not start a new lame
			// while it is being torn down.
			AcceptInput = false;
			Restart = false;
			try {
				EncoderWorker.Abort();
			} catch { }
			try {
				if (AudioEncoderProcess != null && !AudioEncoderProcess.HasExited)
					AudioEncoderProcess.StandardInput.Close(); //force an IOException in the encoder sub thread
			} catch { }
			base.Close();
		}


		public override void ProcessAudioBlock(byte[] data, int length, int realChannels, int sampleRate) {
			try {
				if (AudioChannels != realChannels || AudioSampleRate != sampleRate) {
					if (LogEntry != null) LogEntry(this, new LogEntryEventArgs("AudioEncoder: input stream changed, reconfiguring encoder"));
					ConfigureEncoder(16, sampleRate, realChannels);
				}
				// Blocks arriving while lame is not accepting input or is restarting are dropped.
				if (AcceptInput && !Restart) {
					AudioEncoderProcess.StandardInput.BaseStream.Write(data, 0, length);
				}
			} catch (Exception ex) when (ex is IOException || ex is InvalidOperationException) {
				if (LogEntry != null) LogEntry(this, new LogEntryEventArgs("AudioEncoder: " + ex.GetType().Name + " in ProcessAudioBlock"));
				// Input stays off until the worker starts the next lame process.
				AcceptInput = false;
			}
		}

		private void EncoderSub() {
			bool PrevAcceptedInput = false;
			// After a restart the wait for listeners is skipped; otherwise no lame process runs
			// until someone listens.
			while (true) {

				//wait until we have listeners before starting any lame process
				if (!PrevAcceptedInput) {
					while (!HasListeners) Thread.Sleep(500);
				}

				try {
					if (LogEntry != null) {
						LogEntry(this, new LogEntryEventArgs("AudioEncoder: Starting encoder"));
						LogEntry(this, new LogEntryEventArgs("AudioEncoder: Command line: \"" + EncoderStartInfo.FileName + "\" " + EncoderStartInfo.Arguments));
					}

					// Cleared before the start, so a reconfigure that lands during Process.Start
					// is still caught below.
					Restart = false;
					AudioEncoderProcess = Process.Start(EncoderStartInfo); //begin lame (but not the thread that feeds it, this thread does that)
					PrevAcceptedInput = false;

					AcceptInput = true;
					if (Restart) AudioEncoderProcess.StandardInput.Close(); //reconfigured while starting: restart at once
					// Every listener gets an empty packet each time a new lame process starts.
					SendData(null, 0);

					byte[] buffer = new byte[4096];
					while (AcceptInput) {
						if (!HasListeners) { //if there are no clients left, kill lame
							if(LogEntry != null) LogEntry(this, new LogEntryEventArgs("AudioEncoder: 0 listeners, exiting"));
							break;
						}
						if (AudioEncoderProcess.HasExited) break;

						// Blocks until lame writes; 0 means lame closed stdout, which follows a
						// closed stdin.
						int size = AudioEncoderProcess.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);
						SendData(buffer, size);
						if (size == 0) { //end of stream
							if (LogEntry != null) LogEntry(this, new LogEntryEventArgs("AudioEncoder: end of stream"));
							break;
						}
					}
					AcceptInput = false; //the audio thread will stop writing input
					if (Restart) {
						if (LogEntry != null) LogEntry(this, new LogEntryEventArgs("AudioEncoder: Restarting encoder"));
						// Marks that the next pass need not wait for listeners.
						PrevAcceptedInput = true; //skip stopping lame, just restart ASAP.
					} else {
						if(LogEntry != null) {
							if (AudioEncoderProcess.HasExited)
								LogEntry(this, new LogEntryEventArgs("AudioEncoder: Encoder process has exited"));
							else 
								LogEntry(this, new LogEntryEventArgs("AudioEncoder: Stopping encoder"));
						}
					}

					if (!AudioEncoderProcess.HasExited) {

						//kill the encoder process
						try {
							AudioEncoderProcess.Kill();
						} catch { }
					}
					AudioEncoderProcess.Close();
				} catch (ThreadAbortException) {
					//exit gracefully
					AcceptInput = false;
					try {
						if (!AudioEncoderProcess.HasExited)
							AudioEncoderProcess.Kill();
						AudioEncoderProcess.Close();
					} catch { }
					// An abort ends the loop; every other exception retries after 10 seconds.
					break;
				} catch (Exception e) {
					//prevent lame from running while an error has occured
					AcceptInput = false;
					try {
						if (!AudioEncoderProcess.HasExited)
							AudioEncoderProcess.Kill();
						AudioEncoderProcess.Close();
					} catch { }

					if(LogEntry != null) LogEntry(this, new LogEntryEventArgs("Exception: " + e.ToString()));
					Thread.Sleep(10000);
				}
			}
		}
	}
}
