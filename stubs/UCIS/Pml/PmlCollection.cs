// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System.Collections;
using System.Collections.Generic;

namespace UCIS.Pml
{
	/// <summary>An ordered list element.</summary>
	public class PmlCollection : PmlElement, IEnumerable<PmlElement>
	{
		private readonly List<PmlElement> items = new List<PmlElement>();

		public override PmlType Type { get { return PmlType.Collection; } }

		public int Count { get { return items.Count; } }

		/// <summary>Appends an item (null is stored as PmlNull) and returns the stored item.</summary>
		public PmlElement Add(PmlElement item)
		{
			if (item == null) item = new PmlNull();
			items.Add(item);
			return item;
		}

		public IEnumerator<PmlElement> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
