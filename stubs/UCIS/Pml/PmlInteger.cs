// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System.Globalization;

namespace UCIS.Pml
{
	/// <summary>A 64-bit integer element, signed or unsigned as constructed. Conversions to other widths truncate like C# casts.</summary>
	public class PmlInteger : PmlElement
	{
		private readonly ulong bits;
		private readonly bool signed;

		public PmlInteger(long value)
		{
			bits = (ulong)value;
			signed = true;
		}

		public PmlInteger(ulong value)
		{
			bits = value;
			signed = false;
		}

		public override PmlType Type { get { return PmlType.Integer; } }

		internal bool IsSigned { get { return signed; } }

		public override long ToInt64() { return (long)bits; }
		public override ulong ToUInt64() { return bits; }

		public override string ToString()
		{
			return signed ? ((long)bits).ToString(CultureInfo.InvariantCulture) : bits.ToString(CultureInfo.InvariantCulture);
		}
	}
}
