namespace URadioServer
{
	using System;
	using System.Collections.Generic;

	using URadioServer;

	/// <summary>
	/// Base class to record audio input.
	/// </summary>
	/// <remarks>Dispatches the recorded samples to every attached AudioProcessor.</remarks>
	public abstract class AudioRecorder
	{
		/// <summary>
		/// Closes the audio input device, if in use.
		/// </summary>
		public abstract void Close();
		/// <summary>
		/// True while at least one AudioProcessor is attached.
		/// </summary>
		protected virtual bool Activate { get; set; }
		/// <summary>
		/// The list is changed only by Add and Remove, and DataRead reads only the array copy.
		/// </summary>
		private List<AudioProcessor> _processors = new List<AudioProcessor>();
		private AudioProcessor[] _processorsArray = null;
		/// <summary>
		/// Used by the derived instance to store the sample rate actually used.
		/// </summary>
		public int SampleRate { get; protected set; }
		/// <summary>
		/// Used by the derived instance to store the number of sound channels actually used.
		/// </summary>
		public int Channels { get; protected set; }
		/// <summary>
		/// In bits, currently in all specific implementations it is 16.
		/// </summary>
		protected int BitWidth { get; private set; }

		/// <summary>
		/// Opens the audio record device. Inheriting classes should call this method first.
		/// </summary>
		/// <param name="channels">Number of channels requested.</param>
		/// <param name="sampleRate">Sample rate requested.</param>
		/// <param name="device">Device to open.</param>
		public virtual void Open(int channels, int sampleRate, String device)
		{
			BitWidth = 16;
			Channels = channels;
			SampleRate = sampleRate;
			// Requests for more than two channels are capped at stereo.
			if (Channels > 2)
			{
				Channels = 2;
			}
		}

		public virtual void Open(ISettingsCollection Config)
		{
			BitWidth = 16;
			// Defaults are mono at 44100 Hz.
			Channels = int.Parse(Config.GetItem("Audio.Channels", "1"));
			SampleRate = int.Parse(Config.GetItem("Audio.Rate", "44100"));
			if (Channels > 2)
			{
				Channels = 2;
			}
		}

		internal void Add(AudioProcessor Target)
		{
			_processors.Add(Target);
			_processorsArray = _processors.ToArray();
			// Goes true when a processor is attached, and false only when the last one is removed.
			Activate = true;
		}
		internal void Remove(AudioProcessor Target)
		{
			_processors.Remove(Target);
			if (_processors.Count == 0)
			{
				_processorsArray = null;
				Activate = false;
			}
			else
			{
				_processorsArray = _processors.ToArray();
			}
		}
		internal int Count
		{
			get { return _processors.Count; }
		}
		protected void DataRead(Byte[] Data, int Length)
		{
			// The snapshot is read once; Add and Remove replace it rather than modify it, and it
			// is null when no processor is attached.
			var tmpArray = _processorsArray;
			if (tmpArray != null && tmpArray.Length != 0)
			{
				// Length is in bytes of interleaved 16-bit samples; for example, 4096 bytes in
				// stereo give 2048 samples, which is 1024 per channel. An odd trailing byte is
				// dropped.
				Int32 _SamplesPerBuffer = (Length/2) / Channels;
				Int32 _SampleRate = SampleRate;
				var shortSamples = new Int16[Length/2];
				System.Buffer.BlockCopy(Data, 0, shortSamples, 0, shortSamples.Length * 2);
				foreach (AudioProcessor processor in tmpArray)
				{
					processor.Process(shortSamples, _SamplesPerBuffer, Channels, _SampleRate);
				}
			}
		}
	}
}
