/*
 * Maps a requested module name to a new Yaesu receiver driver instance, comparing names
 * case-insensitively. FT847 and FT897 share one driver class that is told its model, and an
 * unknown name yields null.
 */
using System;

namespace Radio.Yaesu
{
	public class PluginInfo : URadioServer.IPluginInfo
	{
		public Object GetModule(string Name, URadioServer.ISettingsCollection Config)
		{
			switch (Name.ToUpperInvariant())
			{
				case "CAT": return new CAT();
				case "FT450": return new FT450();
				case "FT840": return new FT840();
				case "FT847": return new FT847(FT847.Model.FT847);
				case "FT897": return new FT847(FT847.Model.FT897);
				case "FT1000": return new FT1000();
				case "VR5000": return new VR5000();
				case "FRG8800": return new FRG8800();
				case "FRG9600": return new FRG9600();
			}
			return null;
		}
	}
}
