/*
 * Turns a module name, matched case-insensitively, into a new Icom receiver driver. Names not
 * listed yield null, and Config is not used.
 */
using System;
using URadioServer;

namespace Radio.Icom
{
	class PluginInfo : IPluginInfo
	{
		#region IPluginInfo Members

		public object GetModule(string Name, ISettingsCollection Config)
		{
			switch(Name.ToUpperInvariant())
			{
				case "PCR100": return new PCR100();
				case "PCR1000": return new PCR1000();
				case "PCR1500": return new PCR1500();
				case "PCR2500": return new PCR2500();
				case "CIV": return new CIV();
					
				// CI-V radios:
				case "IC756P3":	return new CIV( 0x6e,19200,false);
				case "IC706MK2":	return new CIV( 0x4e,19200,false);
				case "IC761":	return new CIV( 0x1e,1200, false);
				case "IC7000":	return new CIV( 0x70,19200, true);
				case "ICR75":	return new CIV( 0x5a,9600, false);
				case "ICR8500":	return new CIV( CIV.CIVAddress.ICR8500,4800, true);
				case "ICR9000":	return new CIV( CIV.CIVAddress.ICR9000,9600, true);
				case "PERSEUS": return new CIV_Perseus();
			}
			return null;
		}

		#endregion
	}
}
