using System;
using System.Text;
using System.Collections.Generic;

namespace URadioServer {
	/// <summary>
	/// Base for MP3 encoders. It holds the settings and the listener list; subclasses encode blocks
	/// and pass the output to SendData.
	/// </summary>
	internal abstract class AudioEncoder {

		/// <summary>
		/// The different Bitrate modes an Encoder can operate in.
		/// </summary>
		/// <remarks>Not all bitrate modes are supported by all codecs</remarks>
		public enum BitrateModes {
			/// <summary>Constant bitrate</summary>
			CBR = 0, 
			/// <summary>Variable bit rate, only available to MP3, otherwise, CBR is used.</summary>
			VBR = 1, 
			/// <summary>Safer Variable bitrate, only avaliable to MP3, otherwise, CBR is used.</summary>
			VBR_NEW = 2, 
			/// <summary>Average bitrate, minimum quality guaranteed</summary>
			ABR = 3
		}

		public enum ChannelModes {
			/// <summary>Mono</summary>
			Mono = 0,
			/// <summary>Stereo, each channel will be encoded separately</summary>
			Stereo = 1,
			/// <summary>Joint stereo, encoder will decide if each frame should be encoded in stereo or mid/side</summary>
			JointStereo = 2,
		}

		public enum EncoderType {
			MP3 = 0, AAC = 1, OGG = 2
		}

		/// <summary>
		/// Causes to audio encoder to be run on the AudioProccessor thread.</summary>
		/// <remarks>Please don't perform any long-running operations in this method!</remarks>
		public abstract void ProcessAudioBlock(byte[] data, int length, int realChannels, int sampleRate);
		public EventHandler<LogEntryEventArgs> LogEntry;
		private AudioProcessor Processor = null;
		protected bool HasListeners { get; private set; }

		/// <summary>
		/// Guarded by locking itself. ListenersArray is a fresh snapshot taken on each change, so
		/// SendData can iterate without the lock.
		/// </summary>
		private List<IStreamTarget> Listeners = new List<IStreamTarget>();
		private IStreamTarget[] ListenersArray = new IStreamTarget[0];
		private bool ListenersChanged = false;
		public string Name { get; set; }
		public string Mountpoint { get; set; }
		
		public BitrateModes BitrateMode { get; set; }
		public ushort Bitrate { get; set; }
		public ushort MaxBitrate { get; set; }
		/// <summary>
		/// The number of audio channels the encoder will encode.
		/// </summary>
		/// <remarks>Note that this property will not change the input stream. to do this, see the Audio.Channels setting.</remarks>
		public ChannelModes Channels { get; set; }

		public int SampleRate { get; set; }
		public byte Quality { get; set; }
		public byte VBRQuality { get; set; }
		/// <summary>
		/// Average low-pass cutoff in Hz.
		/// </summary>
		public int LowPass { get; set; }
		/// <summary>
		/// Standard deviation of low-pass cutoff (Hz).
		/// </summary>
		public int LowPassWidth { get; set; }
		public EncoderType Encoder { get { return EncoderType.MP3; } }

		/// <summary>
		/// Attaches the encoder to the audio processor that feeds it.
		/// </summary>
		/// <remarks><note>Subclasses must call this method.</note></remarks>
		public virtual void Configure(AudioProcessor Processor) {
			this.Processor = Processor;
		}

		/// <summary>
		/// Configures the encoder with one of the preset quality profiles.
		/// </summary>
		/// <param name="name">the name of the profile: med, medium or high; anything else selects the low profile</param>
		public void SetDefaults(string name) {
			// Matching ignores case; a null name throws.
			switch (name.ToLowerInvariant()) {
				case "med":
				case "medium":
					Quality = 3;
					BitrateMode = BitrateModes.CBR;
					Bitrate = 32;
					SampleRate = 22050;
					Channels = ChannelModes.Mono;
					return;
				case "high":
					Quality = 3;
					BitrateMode = BitrateModes.VBR_NEW;
					VBRQuality = 3;
					Bitrate = 32;
					MaxBitrate = 128;
					SampleRate = 44100;
					Channels = ChannelModes.JointStereo;
					return;
				default:
					Quality = 3;
					BitrateMode = BitrateModes.CBR;
					Bitrate = 16;
					SampleRate = 11025;
					Channels = ChannelModes.Mono;
					return;
			}
		}

		public void ParseCommandLine(string[] Options) {
			// Null options leave the current settings untouched.
			if(Options == null) return; //no command-line options to parse
			// A fixed "." decimal separator makes values like "22.05" parse the same under any
			// culture.
			System.Globalization.NumberFormatInfo nf = new System.Globalization.NumberFormatInfo();
			nf.NumberDecimalDigits = 3;
			nf.NumberDecimalSeparator = ".";
			nf.NumberGroupSeparator = "";

			// Options that take a value advance i themselves; a value option at the end of the
			// array throws IndexOutOfRangeException.
			for (int i = 0; i < Options.Length; i++) {
				string option = Options[i];
				switch (option) {
					case "-q": //quality, 0=best (very slow), 9=worst
						i++;
						Quality = byte.Parse(Options[i]);
						break;

					case "-b": //bitrate
						i++;
						Bitrate = ushort.Parse(Options[i]);
						break;

					case "-m": //channel mode
						i++;
						// Any other letter leaves Channels unchanged.
						switch (Options[i].ToLowerInvariant()) {
							case "m": Channels = ChannelModes.Mono; break;
							case "s": Channels = ChannelModes.Stereo; break;
							case "j": Channels = ChannelModes.JointStereo; break;
						}
						break;

					case "--cbr": //constant bit rate, set bitrate with -b
						BitrateMode = BitrateModes.CBR;
						break;

					case "--vbr": //variable bit rate, set bitrate with -q
						BitrateMode = BitrateModes.VBR;
						break;

					case "--vbr-new": //variable bit rate, set bitrate with -q, Q is more reliable with this one.
						BitrateMode = BitrateModes.VBR_NEW; //same as "new VBR"
						break;

					case "--abr": //average bit rate, set average with -b
						BitrateMode = BitrateModes.ABR;
						i++;
						Bitrate = ushort.Parse(Options[i]);
						break;

					case "--resample": //output sample rate in kHz
						i++;
						// Given in kHz and stored in Hz, e.g. "22.05" becomes 22050.
						SampleRate = (int)(double.Parse(Options[i], nf) * 1000);
						break;

					case "-V":
						i++;
						VBRQuality = byte.Parse(Options[i]);
						break;

					case "-B": //maximum bitrate
						i++;
						MaxBitrate = ushort.Parse(Options[i]);
						break;

					case "--lowpass":
						i++;
						// Given in kHz and stored in Hz, e.g. "5.5" becomes 5500.
						LowPass = (int)(double.Parse(Options[i], nf) * 1000);
						break;

					case "--lowpass-width":
						i++;
						LowPassWidth = (int)(double.Parse(Options[i], nf) * 1000);
						break;

					default:
						if (LogEntry != null)
							LogEntry(this, new LogEntryEventArgs("Invalid lame command line option: " + Options[i]));
						break;
				}
			}
		}

		/// <summary>
		/// Configure must have run first, because Processor is null until then. A failing listener
		/// is ignored so the rest still get closed.
		/// </summary>
		public virtual void Close() {
			Processor.Remove(this);

			foreach (IStreamTarget Client in ListenersArray) {
				try {
					Client.Close();
				} catch { }
			}
		}

		internal void AddListener(IStreamTarget Client) {
			lock (Listeners) {
				Listeners.Add(Client);
				ListenersArray = Listeners.ToArray();
				// The processor is told about this encoder only on the first listener, so audio is
				// fed only while someone listens.
				if (!HasListeners) Processor.Add(this);
				HasListeners = true;
			}
		}

		internal void RemoveListener(IStreamTarget Client) {
			lock (Listeners) {
				Listeners.Remove(Client);
				ListenersArray = Listeners.ToArray();
				HasListeners = ListenersArray.Length != 0;
				// Removing the last listener detaches the encoder from the processor again.
				if (!HasListeners) Processor.Remove(this);
			}
		}

		protected void SendData(byte[] buffer, int size) {
			// The local copy keeps this pass stable while listeners are added or removed
			// concurrently.
			IStreamTarget[] Listeners = ListenersArray;
			// A null buffer with size 0 signals an empty packet rather than audio.
			if (buffer == null && size == 0) {
				foreach (IStreamTarget Client in Listeners)
					Client.SendEmptyPacket();
			} else {
				foreach (IStreamTarget Client in Listeners)
					Client.SendAudioBlock(buffer, size);
			}
		}
	}
}
