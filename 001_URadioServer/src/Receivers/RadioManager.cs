using URadioServer.DraleTor;

namespace URadioServer.Radio
{
	public enum EModulation : byte
	{
		AM = 1,
		WFM,
		NFM,
		LSB,
		USB,
		CW,
	}
}
