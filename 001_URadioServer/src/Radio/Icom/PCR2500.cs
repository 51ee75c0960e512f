/*
 * Extends the PCR1000 driver with an optional DSTAR setting, passing 38400 to the base constructor
 * and raising the frequency limit. When the setting is nonzero, DSTAR and P25 are added to the
 * modes, and either of them offers all five filters.
 */
namespace Radio.Icom
{
	using System;
	using System.IO.Ports;
	using UCIS.Util;
	using URadioServer;
	using URadioServer.Radio;

	public class PCR2500 : PCR1000
	{
		public PCR2500()
			:
			base(38400) { }

		public override UserSetting[] GetSettings()
		{
			UserSetting[] retVal = base.GetSettings();
			ArrayUtil.Add(ref retVal, UserSetting.NewSelectNum("Radio.Icom.PCR.DSTAR", new String[]{ "Disabled", "Enabled"}, 0));
			return retVal;
		}

		protected override void SetCapabilities(ReceiverCapabilities Capabilities)
		{
			base.SetCapabilities(Capabilities);
			// Index 0 of the setting is "Disabled", so any other stored value enables the extra
			// modes.
			if(int.Parse(_Configuration.GetItem("Radio.Icom.PCR.DSTAR", "0"))!=0)
			{
				Capabilities.Modes.Add((byte)ECModes.DSTAR, "DSTAR");
				Capabilities.Modes.Add((byte)ECModes.P25, "P25");
			}
		}

		/// <summary>
		/// All filters are available always
		/// </summary>
		/// <param name="mode"></param>
		/// <returns></returns>
		protected override Byte[] CheckModeAndFilters(ref byte mode)
		{
			switch (mode)
			{
				case (int)ECModes.P25:
				case (int)ECModes.DSTAR:
					{
							return new byte[] { (byte)EFilters.narrow, (byte)EFilters.medium, (byte)EFilters.normal, (byte)EFilters.wide1, (byte)EFilters.wide2 };
					}
				default:
					return base.CheckModeAndFilters(ref mode);
			}
		}

		protected override UInt64 MaxFrequency
		{
			get { return 3299999000; }
		}
	}
}
