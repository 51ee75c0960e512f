/*
 * Acts as a factory for the receiver drivers in this namespace. GetModule matches the requested
 * name and returns a new instance of the matching class, or null for an unknown name; Config is
 * not used.
 */
using System;
using URadioServer;

namespace Radio.Other
{
	public class PluginInfo : IPluginInfo
	{
		public object GetModule(string Name, ISettingsCollection Config)
		{
			// Upper-casing makes "ts850" and "TS850" equivalent, and a null Name throws here.
			// "UBC" maps to the Uniden class.
			switch (Name.ToUpperInvariant())
			{
                case "AOR7030":
					return new AOR7030();
				case "AOR8000":
					return new AOR8000();
				case "AOR8200":
					return new AOR8200();
				case "AOR8600":
					return new AOR8600();
				case "AOR3000":
					return new AOR3000();
				case "DUMMY":
					return new Dummy();
				case "SDR1000":
					return new SDR1000();
				case "TS480":
					return new TS480();
				case "TS2000":
					return new TS2000();
                case "TS850":
                    return new TS850();
				case "RX320":
					return new RX320();
				case "RX340":
					return new RX340();
				case "RX350":
					return new RX350();
				case "UBC":
					return new Uniden();
				case "NRD525":
					return new NRD525();
				case "NRD535":
					return new NRD535();
				case "NRD545":
					return new NRD545();
                case "FT1A":
                    return new FT1A();
                case "EKD500":
                    return new EKD500();
			}
			return null;
		}
	}
}
