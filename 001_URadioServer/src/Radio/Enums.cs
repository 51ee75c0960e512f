/*
 * Byte-valued codes for modulations, filters and extra modes; FM and WBFM share the values of NFM
 * and WFM.
 */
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
		LSB_A,
		USB_A,
		FM = NFM,
		WBFM = WFM,
	}

	/// <summary>
	/// Filter codes: the bandwidth in kHz.
	/// </summary>
	public enum EFilter : byte
	{
		K1_6 = 1,
		K2_5 = 2,
		K3 = 3,
		K4 = 4,
		K5 = 5,
		WIDE = 50,
	}

	public enum EFilters : byte
	{
		narrow = 3,
		medium = 6,
		normal = 15,
		wide1 = 50,
		wide2 = 230,
	}

	public enum ECModes : byte
	{
		DSTAR = 130,
		P25 = 131,
	}
}
