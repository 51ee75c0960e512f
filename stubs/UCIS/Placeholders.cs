// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
// The project imports these namespaces but uses nothing from them; each holds one empty type so that the using lines compile.
namespace UCIS.DSP
{
	/// <summary>Namespace placeholder: nothing of UCIS.DSP is used.</summary>
	public static class DspNamespacePlaceholder
	{
	}
}

namespace UCIS.Net.Mail
{
	/// <summary>Namespace placeholder: nothing of UCIS.Net.Mail is used.</summary>
	public static class MailNamespacePlaceholder
	{
	}
}
