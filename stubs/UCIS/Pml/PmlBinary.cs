// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
namespace UCIS.Pml
{
	/// <summary>A byte-array element.</summary>
	public class PmlBinary : PmlElement
	{
		private readonly byte[] value;

		public PmlBinary(byte[] value)
		{
			this.value = value ?? new byte[0];
		}

		public override PmlType Type { get { return PmlType.Binary; } }

		/// <summary>The bytes (not copied). Not in UCIS.md: called by the project's UpgradeManager and needed by the hub stand-in.</summary>
		public byte[] ToByteArray()
		{
			return value;
		}
	}
}
