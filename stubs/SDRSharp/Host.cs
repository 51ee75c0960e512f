// Stand-in for the SDR# host program (build 1444), SDRSharp.exe: a small window that does the host's part for one
// plug-in and no more. It creates the plug-in type named on its command line or in SDRSharp.exe.config by reflection,
// calls Initialize with its own ISharpControl, docks the plug-in's Gui, shows the values the plug-in sets, passes a
// 1 kHz stereo tone to the FilteredAudioOutput hooks while playing, and calls Close when the window closes.
// The RDS boxes play the station's RDS. A line "close" on standard input closes the window as its close box does.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace SDRSharp
{
	public class SharpControl : ISharpControl
	{
		public const int AudioSampleRate = 48000;
		/// <summary>The tone's peak: the plug-in's default volume scales samples by 100000 * 32767, so this gives a quarter of full scale.</summary>
		public const double ToneLevel = 0.25 / 100000;
		private readonly List<IRealProcessor> audioHooks = new List<IRealProcessor>();

		public DetectorType DetectorType { get; set; }
		public int FilterBandwidth { get; set; }
		public int CWShift { get; set; }
		public bool FilterAudio { get; set; }
		public bool FmStereo { get; set; }
		public bool UseAgc { get; set; }
		public bool SquelchEnabled { get; set; }
		public int SquelchThreshold { get; set; }
		public long Frequency { get; private set; }
		public bool IsPlaying { get; private set; }
		/// <summary>
		/// Here squelch is open whenever playing, whatever SquelchEnabled or SquelchThreshold say.
		/// In SDR# it follows the demodulator's squelch.
		/// </summary>
		public bool IsSquelchOpen { get { return IsPlaying; } }
		public string RdsProgramService { get; set; } = "";
		public string RdsRadioText { get; set; } = "";

		public void SetFrequency(long frequency, bool onlyMoveCenterFrequency)
		{
			Frequency = frequency;
		}

		public void StartRadio()
		{
			if (IsPlaying) return;
			IsPlaying = true;
			new Thread(PlayTone) { IsBackground = true, Name = "Audio" }.Start();
		}

		public void StopRadio()
		{
			IsPlaying = false;
		}

		public void RegisterStreamHook(object streamProcessor, ProcessorType processorType)
		{
			// Only FilteredAudioOutput hooks are kept; hooks of other types are silently dropped,
			// whereas SDR# feeds each type its stream.
			if (processorType != ProcessorType.FilteredAudioOutput) return;
			((IStreamProcessor)streamProcessor).SampleRate = AudioSampleRate;
			lock (audioHooks) audioHooks.Add((IRealProcessor)streamProcessor);
		}

		/// <summary>Makes 20 ms blocks of interleaved stereo float samples in real time and passes them to the enabled hooks.</summary>
		private unsafe void PlayTone()
		{
			float[] block = new float[AudioSampleRate / 50 * 2];
			long n = 0;
			Stopwatch clock = Stopwatch.StartNew();
			while (IsPlaying)
			{
				for (int i = 0; i < block.Length; i += 2, n++)
					block[i] = block[i + 1] = (float)(ToneLevel * Math.Sin(2 * Math.PI * 1000 * n / AudioSampleRate));
				IRealProcessor[] hooks;
				lock (audioHooks) hooks = audioHooks.ToArray();
				foreach (IRealProcessor hook in hooks)
					if (hook.Enabled)
						fixed (float* p = block) hook.Process(p, block.Length);
				int wait = (int)(n * 1000 / AudioSampleRate - clock.ElapsedMilliseconds);
				if (wait > 0) Thread.Sleep(wait);
			}
		}
	}

	public class MainForm : Form
	{
		public readonly SharpControl Control = new SharpControl();
		public readonly ISharpPlugin Plugin;
		private readonly Label values = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };

		public MainForm(string pluginType)
		{
			Text = "SDR# (stand-in)";
			ClientSize = new Size(520, 240);
			Plugin = (ISharpPlugin)Activator.CreateInstance(Type.GetType(pluginType, true));
			Plugin.Initialize(Control);
			if (Plugin.HasGui)
			{
				GroupBox box = new GroupBox { Text = Plugin.DisplayName, Dock = DockStyle.Right, Width = 230 };
				Plugin.Gui.Dock = DockStyle.Fill;
				box.Controls.Add(Plugin.Gui);
				Controls.Add(box);
			}
			Controls.Add(values);
			TextBox rt = new TextBox { Name = "txtRdsRadioText", Dock = DockStyle.Bottom };
			TextBox ps = new TextBox { Name = "txtRdsProgramService", Dock = DockStyle.Bottom };
			rt.TextChanged += delegate { Control.RdsRadioText = rt.Text; };
			ps.TextChanged += delegate { Control.RdsProgramService = ps.Text; };
			Controls.Add(new Label { Text = "RDS program service and radio text:", Dock = DockStyle.Bottom });
			Controls.Add(ps);
			Controls.Add(rt);
			System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
			refresh.Tick += delegate { ShowValues(); };
			ShowValues();
		}

		private void ShowValues()
		{
			values.Text = string.Format("Playing:      {0}\nFrequency:    {1} Hz\nDetector:     {2}\nBandwidth:    {3} Hz\n" +
				"Squelch:      {4}, threshold {5}\nAGC:          {6}\nCW shift:     {7} Hz\nAudio filter: {8}\nFM stereo:    {9}",
				Control.IsPlaying, Control.Frequency, Control.DetectorType, Control.FilterBandwidth, Control.SquelchEnabled,
				Control.SquelchThreshold, Control.UseAgc, Control.CWShift, Control.FilterAudio, Control.FmStereo);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			Plugin.Close();
			Control.StopRadio();
			base.OnFormClosed(e);
		}

		[STAThread]
		public static void Main(string[] args)
		{
			MainForm form = new MainForm(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Plugin"]);
			new Thread(delegate ()
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					if (line.Trim() == "close") form.BeginInvoke(new MethodInvoker(form.Close));
			}) { IsBackground = true }.Start();
			Application.Run(form);
		}
	}
}
