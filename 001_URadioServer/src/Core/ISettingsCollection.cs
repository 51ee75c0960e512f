/*
 * String key/value settings store with defaulted lookups and prefix-scoped sub-collections, used
 * per receiver under "Receiver.<id>.".
 */
using System.Collections;
using System.Collections.Generic;

namespace URadioServer
{
	public interface ISettingsCollection : IEnumerable<KeyValuePair<string, string>>
	{
		string this[string key] { get; set; }
		bool Add(string key, string value);
		bool Contains(string key);
		string GetItem(string key);
		string GetItem(string key, string @default);
		void Remove(string key);
		ISettingsCollection GetSubCollection(string Prefix);
	}
}
