// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
namespace UCIS.Pml
{
	/// <summary>The null element. Its text is empty and its number 0.</summary>
	public class PmlNull : PmlElement
	{
		public override PmlType Type { get { return PmlType.Null; } }
		public override long ToInt64() { return 0; }
		public override ulong ToUInt64() { return 0; }
		public override string ToString() { return string.Empty; }
	}
}
