/*
 * Feeds a receiver's PCM blocks to one or more configured audio encoders and publishes each
 * encoder as an HTTP stream. The constructor builds the encoders from configuration and mounts
 * them. Encoders then join and leave through Add and Remove. The first join registers this
 * processor with the AudioRecorder, and the last leave unregisters it. Process downmixes, applies
 * volume and hands one byte buffer to every active encoder. A mutex guards the active list and the
 * recorder registration, while Process reads only an array snapshot taken under that lock.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UCIS.Net.HTTP;

namespace URadioServer
{
	internal class AudioProcessor : IDisposable
	{
		public AudioProcessor(ReceiverManager receiver, AudioRecorder recorder)
		{
			Receiver = receiver;
			Recorder = recorder;
			Configuration = receiver.Configuration;

			// With Audio.Enable at 0 the constructor stops here, leaving Encoders null, so Dispose
			// skips the encoder loop.
			if (int.Parse(Configuration.GetItem("Audio.Enable", "1")) == 0) return;

			ServerManager server = Receiver.Server;
			// Audio.Channels doubles as a downmix selector: 1 and 2 pass samples through, 20
			// averages to mono, 21 keeps left and 22 keeps right. It is parsed as a byte, so text
			// outside 0..255 throws before the switch.
			int channels = byte.Parse(Configuration.GetItem("Audio.Channels", "2"));
			switch(channels)
			{
				case 1: _downMix = 0; break;
				case 2: _downMix = 0; break;
				case 20: _downMix = 1; break;
				case 21: _downMix = 2; break;
				case 22: _downMix = 3; break;
				default: throw new Exception("Invalid channel configuration " + channels.ToString());
			}

			string[] encoders = Configuration.GetItem("Audio.Encoders", "low,med,high").Split(new char[] { ',' });
			Encoders = new AudioEncoder[encoders.Length];
			for (int i = 0; i < encoders.Length; i++)
			{
				if (LameLibAudioEncoder.IsAvailable) Encoders[i] = new LameLibAudioEncoder();
				else Encoders[i] = new LameAudioEncoder();

				Encoders[i].LogEntry += LogEntryHandler;
				Encoders[i].Name = encoders[i];
				Encoders[i].SetDefaults(encoders[i]);
				string defaultMountPoint = encoders[i];
				// The mount point defaults to the encoder name, with "med" becoming "medium". A
				// leading "/audio/" in an explicit setting is stripped because the prefix is added
				// again below.
				if (defaultMountPoint.ToLowerInvariant() == "med") defaultMountPoint = "medium";
				Encoders[i].ParseCommandLine(Configuration.GetItem("Audio.Encoders." + encoders[i] + ".Options", "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				Encoders[i].Mountpoint = Configuration.GetItem("Audio.Encoders." + encoders[i] + ".Mountpoint", defaultMountPoint);
				if (Encoders[i].Mountpoint.StartsWith("/audio/")) Encoders[i].Mountpoint = Encoders[i].Mountpoint.Substring(7);
				Encoders[i].Configure(this);

				if (server.HTTPServer != null)
				{
					// Each stream is mounted twice, under /audio/<receiver id>/<mount> and under
					// /audio/<mount>. Deleting before adding makes a later processor replace an
					// earlier registration, so on the shared path the most recently built
					// processor wins.
					string mountPoint = "/audio/" + receiver.ID.ToString() + "/" + Encoders[i].Mountpoint;
					HTTPAudioStream audioStream = new HTTPAudioStream(receiver, Encoders[i]);
					(server.HTTPServer.ContentProvider as HTTPPathSelector).DeletePrefix(mountPoint);
					(server.HTTPServer.ContentProvider as HTTPPathSelector).AddPrefix(mountPoint, audioStream);
					mountPoint = "/audio/" + Encoders[i].Mountpoint;
					(server.HTTPServer.ContentProvider as HTTPPathSelector).DeletePrefix(mountPoint);
					(server.HTTPServer.ContentProvider as HTTPPathSelector).AddPrefix(mountPoint, audioStream);
				}
			}
		}

		/// <summary>
		/// The active list is cleared and the processor unregistered under the mutex, so a
		/// concurrent Add or Remove cannot re-register it halfway through.
		/// </summary>
		public void Dispose()
		{
			if (Encoders != null)
			{
				foreach (AudioEncoder encoder in Encoders)
				{
					if (Receiver != null && Receiver.Server != null && Receiver.Server.HTTPServer != null)
					{
						string mountPoint = "/audio/" + Receiver.ID.ToString() + "/" + encoder.Mountpoint;
						(Receiver.Server.HTTPServer.ContentProvider as HTTPPathSelector).DeletePrefix(mountPoint);
						mountPoint = "/audio/" + encoder.Mountpoint;
						(Receiver.Server.HTTPServer.ContentProvider as HTTPPathSelector).DeletePrefix(mountPoint);
					}

					encoder.Close();
				}
				Encoders = null;
			}

			try
			{
				_sourceLock.WaitOne();
				_activeEncoders.Clear();
				_activeEncodersArray = null;
				if (_active)
				{
					_active = false;
					Recorder.Remove(this);
				}
			}
			finally
			{
				_sourceLock.ReleaseMutex();
			}
		}

		public ISettingsCollection Configuration { get; private set; }
		public AudioEncoder[] Encoders { get; private set; }
		public ReceiverManager Receiver { get; private set; }

		private List<AudioEncoder> _activeEncoders = new List<AudioEncoder>();
		/// <summary>
		/// This snapshot is rebuilt under the lock on each change and is null when the list is
		/// empty. It is replaced rather than modified, so Process can iterate it without the mutex.
		/// </summary>
		private AudioEncoder[] _activeEncodersArray;
		private Mutex _sourceLock = new Mutex();
		private bool _active;
		private int _downMix;

		private void LogEntryHandler(object sender, LogEntryEventArgs e)
		{
			Receiver.Log("AudioEncoder: " + e.Message);
		}

		public int DownMix
		{
			get
			{
				return _downMix;
			}
			set
			{
				if (value < 0 || value > 3) throw new ArgumentOutOfRangeException();
				_downMix = value;
			}
		}

		private float _volume = 1f;
		/// <summary>
		/// Volume is a percentage stored as a float factor: 150 gives 1.5. Negative values invert
		/// the signal.
		/// </summary>
		public int Volume
		{
			get
			{
				return (int)(_volume * 100);
			}
			set
			{
				if (value < -400 || value > 400) throw new ArgumentOutOfRangeException();
				_volume = value / 100f;
			}
		}

		public AudioRecorder Recorder { get; private set; }

		public void SetRecorder(AudioRecorder recorder)
		{
			try
			{
				_sourceLock.WaitOne();
				if (_active)
				{
					Recorder.Remove(this);
					recorder.Add(this);
				}
				Recorder = recorder;
			}
			finally
			{
				_sourceLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Duplicates are kept, so an encoder added twice gets each block twice and needs two
		/// Removes.
		/// </summary>
		public void Add(AudioEncoder Target)
		{
			try
			{
				_sourceLock.WaitOne();
				_activeEncoders.Add(Target);
				_activeEncodersArray = _activeEncoders.ToArray();
				if (!_active)
				{
					_active = true;
					Recorder.Add(this);
				}
			}
			finally
			{
				_sourceLock.ReleaseMutex();
			}
		}

		public void Remove(AudioEncoder Target)
		{
			try
			{
				_sourceLock.WaitOne();
				_activeEncoders.Remove(Target);
				if (_activeEncoders.Count == 0)
				{
					_activeEncodersArray = null;
					if (_active)
					{
						_active = false;
						Recorder.Remove(this);
					}
				}
				else _activeEncodersArray = _activeEncoders.ToArray();
			}
			finally
			{
				_sourceLock.ReleaseMutex();
			}
		}

		public int Count
		{
			get
			{
				return _activeEncoders.Count;
			}
		}

		public void Process(short[] data, int samples, int channels, int sampleRate)
		{
			if (!_active || _activeEncodersArray == null || _activeEncodersArray.Length == 0) return;
			int numChannels;
			short[] newData;
			switch (_downMix)
			{
				case 0: //STEREO
					numChannels = channels;
					newData = data;
					break;
				case 1: //MIXMONO
					numChannels = 1;
					if (channels == 1)
						newData = data;
					else if (channels == 2)
					{
						// Interleaved L,R pairs are summed as ints before halving, so 30000 and
						// 30000 give 30000 without overflow. Here samples counts frames, not
						// shorts.
						int sourcePosition = 0;
						newData = new short[samples];
						for (int i = 0; i < samples; i++)
							newData[i] = (short)((data[sourcePosition++] + data[sourcePosition++]) / 2);
					}
					else throw new ArgumentException("Unsupported number of channels: " + channels.ToString());
					break;
				case 2: //LEFT
				case 3: //RIGHT
					numChannels = 1;
					if (channels == 1)
						newData = data;
					else
					{
						// Every channels-th short is taken, starting at 0 for left or 1 for right.
						// With 2 channels, right reads indices 1, 3, 5 and so on.
						int sourcePosition = (_downMix == 2 ? 0 : 1);
						newData = new short[samples];
						for (int i = 0; i < samples; i++)
						{
							newData[i] = data[sourcePosition];
							sourcePosition += channels;
						}
					}
					break;
				default:
					throw new ArgumentException("Unsupported downmix mode: " + _downMix.ToString());
			}

			// In the pass-through cases newData is the caller's array, so scaling writes into it.
			// Results are clamped to the short range: at Volume 150 a sample of 30000 becomes
			// 45000 and is stored as 32767.
			if (_volume != 1f)
			{
				for (int i = 0; i < newData.Length; i++)
				{
					float val = newData[i] * _volume;
					if (val < -0x8000) newData[i] = -0x8000;
					else if (val > 0x7fff) newData[i] = 0x7fff;
					else newData[i] = (short)val;
				}
			}

			// 1024 stereo frames give 1024 × 2 × 2 = 4096 bytes, copied in the machine's byte
			// order.
			int dataBytes = samples * numChannels * 2;
			byte[] byteData = new byte[dataBytes];
			Buffer.BlockCopy(newData, 0, byteData, 0, dataBytes);

			// The field is read once into a local, so a concurrent Remove that replaces or nulls
			// it cannot change the array mid-loop.
			AudioEncoder[] encoders = _activeEncodersArray;
			if (encoders == null) return;
			foreach (AudioEncoder encoder in encoders)
				encoder.ProcessAudioBlock(byteData, dataBytes, numChannels, sampleRate);
		}
	}
}
