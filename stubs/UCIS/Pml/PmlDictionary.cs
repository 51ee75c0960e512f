// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UCIS.Pml
{
	/// <summary>
	/// A string-keyed dictionary element that keeps insertion order. Its indexer returns null for a missing key.
	/// </summary>
	public class PmlDictionary : PmlElement, IDictionary<string, PmlElement>
	{
		private readonly Dictionary<string, PmlElement> items = new Dictionary<string, PmlElement>();
		private readonly List<string> order = new List<string>();

		public override PmlType Type { get { return PmlType.Dictionary; } }

		/// <summary>Adds an entry (a null value is stored as PmlNull) and returns the stored value.</summary>
		public PmlElement Add(string key, PmlElement value)
		{
			if (value == null) value = new PmlNull();
			items.Add(key, value);
			order.Add(key);
			return value;
		}

		/// <summary>The value for <paramref name="key"/>, or null when missing. Setting null stores PmlNull.</summary>
		public PmlElement this[string key]
		{
			get
			{
				PmlElement value;
				return key != null && items.TryGetValue(key, out value) ? value : null;
			}
			set
			{
				if (!items.ContainsKey(key)) order.Add(key);
				items[key] = value ?? new PmlNull();
			}
		}

		public override PmlElement GetChild(string name)
		{
			return this[name];
		}

		public int Count { get { return items.Count; } }
		public bool IsReadOnly { get { return false; } }
		public ICollection<string> Keys { get { return order.AsReadOnly(); } }
		public ICollection<PmlElement> Values { get { return order.ConvertAll(k => items[k]).AsReadOnly(); } }

		public bool ContainsKey(string key)
		{
			return items.ContainsKey(key);
		}

		public bool TryGetValue(string key, out PmlElement value)
		{
			return items.TryGetValue(key, out value);
		}

		public bool Remove(string key)
		{
			if (!items.Remove(key)) return false;
			order.Remove(key);
			return true;
		}

		public void Clear()
		{
			items.Clear();
			order.Clear();
		}

		public IEnumerator<KeyValuePair<string, PmlElement>> GetEnumerator()
		{
			foreach (string key in order) yield return new KeyValuePair<string, PmlElement>(key, items[key]);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		void IDictionary<string, PmlElement>.Add(string key, PmlElement value)
		{
			Add(key, value);
		}

		void ICollection<KeyValuePair<string, PmlElement>>.Add(KeyValuePair<string, PmlElement> item)
		{
			Add(item.Key, item.Value);
		}

		bool ICollection<KeyValuePair<string, PmlElement>>.Contains(KeyValuePair<string, PmlElement> item)
		{
			PmlElement value;
			return items.TryGetValue(item.Key, out value) && Equals(value, item.Value);
		}

		bool ICollection<KeyValuePair<string, PmlElement>>.Remove(KeyValuePair<string, PmlElement> item)
		{
			return ((ICollection<KeyValuePair<string, PmlElement>>)this).Contains(item) && Remove(item.Key);
		}

		void ICollection<KeyValuePair<string, PmlElement>>.CopyTo(KeyValuePair<string, PmlElement>[] array, int index)
		{
			foreach (KeyValuePair<string, PmlElement> kv in this) array[index++] = kv;
		}
	}
}
