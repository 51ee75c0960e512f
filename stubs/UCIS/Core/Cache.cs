// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System.Collections.Generic;

namespace UCIS
{
	/// <summary>A key to object cache. Entries never expire; callers lock it themselves.</summary>
	public class Cache<TKey, TValue> : Dictionary<TKey, TValue>
	{
	}
}
