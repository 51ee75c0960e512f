/*
 * Interfaces for plugins that build configured modules and describe their settings.
 */
using URadioServer.DraleTor;

namespace URadioServer
{
	public interface IPluginInfo
	{
		object GetModule(string Name, ISettingsCollection Config);
	}

	public interface IPluginSettings
	{
		UserSetting[] GetSettings();
	}
}
