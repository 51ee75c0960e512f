// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
namespace UCIS.Core
{
	/// <summary>A settings collection of the older plug-in API. Only its name is used (IntegraPtTRX/BaseRadio.cs); it has no members.</summary>
	public interface ISettingsCollection
	{
	}
}
