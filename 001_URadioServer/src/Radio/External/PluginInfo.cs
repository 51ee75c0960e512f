/*
 * Turns a module name, matched without regard to case, into a new receiver object, or returns null
 * for any other name; Config is ignored.
 */
using System;

namespace Radio.External
{
	public class PluginInfo : URadioServer.IPluginInfo
	{
		public object GetModule(String Name, URadioServer.ISettingsCollection Config)
		{
			switch (Name.ToUpperInvariant())
			{
				case "TCPIP":
					return new TCPIP();
				case "FMIO":
					return new fmio();
				case "V4L":
					return new fmio("v4l");
				case "V4L2":
					return new v4lctl();
				case "RTL_FM":
					return new rtl_fm();
			}
			return null;
		}
	}
}
