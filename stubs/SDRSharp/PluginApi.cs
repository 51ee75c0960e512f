// Stand-in for the SDR# host program (build 1444): the plug-in interfaces and enums that
// URadioServer's SDR# plug-in uses, with only the members it calls.
using System.Windows.Forms;

namespace SDRSharp.Radio
{
	public enum DetectorType
	{
		NFM,
		WFM,
		AM,
		DSB,
		LSB,
		USB,
		CW,
		RAW
	}

	public enum ProcessorType
	{
		RawIQ,
		DecimatedAndFilteredIQ,
		DemodulatorOutput,
		FilteredAudioOutput
	}

	public interface IBaseProcessor
	{
		bool Enabled { get; set; }
	}

	public interface IStreamProcessor : IBaseProcessor
	{
		double SampleRate { set; }
	}

	public unsafe interface IRealProcessor : IStreamProcessor
	{
		void Process(float* buffer, int length);
	}
}

namespace SDRSharp.Common
{
	using SDRSharp.Radio;

	public interface ISharpControl
	{
		DetectorType DetectorType { get; set; }
		int FilterBandwidth { get; set; }
		int CWShift { get; set; }
		bool FilterAudio { get; set; }
		bool FmStereo { get; set; }
		bool UseAgc { get; set; }
		bool SquelchEnabled { get; set; }
		int SquelchThreshold { get; set; }
		bool IsPlaying { get; }
		bool IsSquelchOpen { get; }
		string RdsProgramService { get; }
		string RdsRadioText { get; }
		void SetFrequency(long frequency, bool onlyMoveCenterFrequency);
		void StartRadio();
		void StopRadio();
		void RegisterStreamHook(object streamProcessor, ProcessorType processorType);
	}

	public interface ISharpPlugin
	{
		string DisplayName { get; }
		bool HasGui { get; }
		UserControl Gui { get; }
		void Initialize(ISharpControl control);
		void Close();
	}
}
