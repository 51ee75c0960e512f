// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Globalization;

namespace UCIS.Pml
{
	/// <summary>A text element. Its numeric conversions parse the text (invariant culture).</summary>
	public class PmlString : PmlElement
	{
		private readonly string value;

		public PmlString(string value)
		{
			this.value = value ?? string.Empty;
		}

		public override PmlType Type { get { return PmlType.String; } }

		public override string ToString()
		{
			return value;
		}

		public override long ToInt64()
		{
			long l;
			if (long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
			return (long)double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public override ulong ToUInt64()
		{
			ulong l;
			if (ulong.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
			return (ulong)double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public override bool ToBoolean()
		{
			string s = value.Trim();
			if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
			if (s.Length == 0 || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
			return ToInt64() != 0;
		}
	}
}
