/*
 * Holds string settings in memory and persists them to a text file, one URI-escaped key=value per
 * line. Keys are matched case-insensitively, and every access to the list locks on the list
 * itself; Monitor locks are re-entrant, so the nested calls inside Add and the indexer do not
 * deadlock. Changed marks edits that have not been saved and is cleared by Reread and Save.
 * SubSettingsCollection is a prefixed view over the same store, and both enumerators read the live
 * list step by step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace URadioServer
{
	public class SettingsCollection : ISettingsCollection
	{
		public bool Changed
		{
			get; private set;
		}
		public string Filename
		{
			get; private set;
		}

		List<Setting> items = new List<Setting>();

		/// <summary>
		/// If the file is absent, the collection starts empty; Save creates the file later.
		/// </summary>
		public SettingsCollection( string filename )
		{
            Filename = filename;
            if( File.Exists( Filename ) ) Reread();
            Changed = false;
		}


        public ISettingsCollection GetSubCollection( string Prefix )
        {
            return new SettingsCollection.SubSettingsCollection( this, Prefix );
        }

        /// <summary>
        /// Returns false and leaves the stored value unchanged if the key already exists under any
        /// casing; only the indexer overwrites.
        /// </summary>
        public bool Add(string key, string value)
        {
            lock (items)
            {
                if (this.Contains(key))
                {
                    return false;
                }
                this.items.Add(new Setting(key, value));
                this.Changed = true;
            }
            return (true);
        }
        public bool Contains(string key)
        {
            lock (items)
            {
                // The comparison ignores case, so "Port" and "PORT" are the same key.
                return this.items.Exists((Setting item) => string.Compare(item.Key, key, true) == 0);
            }
        }


        public string this[string key]
        {
            get
            {
                return this.GetItem(key);
            }
            // Updates an existing entry in place or adds a new one, and marks the collection as
            // changed either way.
            set
            {
                lock (items)
                {
                    Setting item = this.GetItemObj(key);
                    if (item == null)
                    {
                        this.Add(key, value);
                    }
                    else
                    {
                        item.Value = value;
                    }
                    this.Changed = true;
                }
            }
        }

        public string GetItem(string key)
        {
            return this.GetItem(key, null);
        }
        /// <summary>
        /// A null default means the key is required: a missing key throws
        /// ArgumentOutOfRangeException, which is also what the one-argument overload does.
        /// </summary>
        public string GetItem(string key, string @default)
        {
            Setting item = this.GetItemObj(key);
            if (item != null)
            {
                return item.Value;
            }
            if (@default == null)
            {
                throw new ArgumentOutOfRangeException("Name", "Specified key does not exist: " + key);
            }
            return @default;
        }

        private Setting GetItemObj(string key)
        {
            Setting item;
            lock (items)
            {
                item = items.Find((Setting setting) => string.Compare(setting.Key, key, true) == 0);
            }
            return (item);
        }
        public void Remove(string key)
        {
            lock (items)
            {
                // For a missing key, GetItemObj returns null and List.Remove(null) removes
                // nothing.
                items.Remove(GetItemObj(key));
            }
        }
        public int Count
        {
            get
            {
                int c;
                lock (items)
                {
                    c = items.Count;
                }
                return c;
            }
        }

        /// <summary>
        /// Replaces the whole list from the file. Lines without '=' are skipped, and only the first
        /// '=' splits, so "a=b=c" gives key "a" and value "b=c". A key repeated in the file is
        /// stored twice, and lookups find the first copy.
        /// </summary>
        public void Reread()
        {
            using(StreamReader reader=File.OpenText(Filename))
            {
                char[] sep = { '=' };
                string l;
                string[] kv;
                lock (items)
                {
                    items.Clear();
                    while ((l = reader.ReadLine()) != null)
                    {
                        kv = l.Split(sep, 2);
                        if (kv.Length >= 2)
                        {
                            items.Add(new Setting(Uri.UnescapeDataString(kv[0]), Uri.UnescapeDataString(kv[1])));
                        }
                    }
                    Changed = false;
                }
            }
        }
        private void WriteSettings( TextWriter writer )
        {
            lock( items ) {
                foreach( Setting item in this.items ) {
                    // Escaping keeps '=' and line breaks in keys or values from breaking the
                    // format; key "a=b" is written as "a%3Db".
                    writer.WriteLine( Uri.EscapeDataString( item.Key ) + "=" + Uri.EscapeDataString( item.Value ) );
                }
            }
        }

        public override string ToString()
        {
            using( StringWriter writer = new StringWriter() ) {
                WriteSettings( writer );
                return writer.ToString();
            }
        }

        /// <summary>
        /// File.CreateText overwrites the file, and the lock stays held for the whole write so no
        /// edit slips in between writing and clearing Changed.
        /// </summary>
        public void Save()
        {
            lock( items ) {
                using( StreamWriter writer = File.CreateText( this.Filename ) ) {
                    WriteSettings( writer );
                    this.Changed = false;
                }
            }
        }


        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() {
            return new Enumerator( this );
        }

        System.Collections.IEnumerator
        System.Collections.IEnumerable.GetEnumerator() {
            return new Enumerator( this );
        }

        /// <summary>
        /// Key is fixed at creation; Value is settable so the indexer can update an entry without
        /// replacing it.
        /// </summary>
        class Setting
        {
            public Setting( string key, string value )
            {
                Key = key;
                Value = value;
            }
            public string Key
            {
                get; private set;
            }
            
            public string Value
            {
                get; set;
            }
        }


        /// <summary>
        /// The prefix is joined to the key with no separator, and nested views concatenate
        /// prefixes; for example, "Radio." then "Yaesu." addresses keys starting with
        /// "Radio.Yaesu.".
        /// </summary>
        class SubSettingsCollection : ISettingsCollection {
            private ISettingsCollection _base;
            private string _prefix;

            public SubSettingsCollection( ISettingsCollection Settings, string Prefix ) {
                _base = Settings;
                _prefix = Prefix;
            }

            public ISettingsCollection GetSubCollection( string Prefix ) {
                return new SettingsCollection.SubSettingsCollection( _base, _prefix + Prefix );
            }
            public bool Add( string Name, string Value ) {
                return _base.Add( _prefix + Name, Value );
            }
            public bool Contains( string Name ) {
                return _base.Contains( _prefix + Name );
            }
            public string this[ string Name ] {
                get {
                    return _base[ _prefix + Name ];
                }
                set {
                    _base[ _prefix + Name ] = value;
                }
            }
            public string GetItem( string Name ) {
                return _base.GetItem( _prefix + Name );
            }
            public string GetItem( string Name, string Default ) {
                return _base.GetItem( _prefix + Name, Default );
            }
            public void Remove( string Key ) {
                _base.Remove( _prefix + Key );
            }
            public IEnumerator<KeyValuePair<string, string>>
            GetEnumerator() {
                return new SettingsCollection.SubSettingsCollection.Enumerator( _base, _prefix );
            }
            System.Collections.IEnumerator
            System.Collections.IEnumerable.GetEnumerator() {
                return new SettingsCollection.SubSettingsCollection.Enumerator( _base, _prefix );
            }

            /// <summary>
            /// Skips base entries whose key does not start with the prefix (ignoring case) and
            /// strips the prefix from each key it returns.
            /// </summary>
            class Enumerator : IEnumerator<KeyValuePair<string,string>> {
                private IEnumerator<KeyValuePair<string, string>> baseEnumerator;
                private string prefix;

                internal Enumerator( IEnumerable<KeyValuePair<string, string>> b,string prefix ) {
                    baseEnumerator = b.GetEnumerator();
                    this.prefix = prefix;
                }

                public KeyValuePair<string, string> Current {
                    get {
                        // Substring is safe here because MoveNext only stops on keys that start
                        // with the prefix.
                        KeyValuePair<string, string> kvp = baseEnumerator.Current;
                        return new KeyValuePair<string, string>(
                            kvp.Key.Substring( prefix.Length ),
                            baseEnumerator.Current.Value
                        );
                    }
                }

                object System.Collections.IEnumerator.Current {
                    get { return Current; }
                }

                public bool MoveNext() {
                    while ( baseEnumerator.MoveNext() ) {
                        if( baseEnumerator.Current.Key.StartsWith( prefix, StringComparison.InvariantCultureIgnoreCase ) ) {
                            return true;
                        }
                    }
                    return false;
                }

                public void Reset() {
                    baseEnumerator.Reset();
                }

                public void Dispose() {
                    baseEnumerator.Dispose();
                    baseEnumerator = null;
                    prefix = null;
                }
            }
        }

        /// <summary>
        /// Walks the list by index and locks only for each step, so edits between steps can skip or
        /// repeat an entry instead of throwing, unlike a List enumerator.
        /// </summary>
        private class Enumerator : IEnumerator<KeyValuePair<string, string>> {
            private SettingsCollection collection;
            private Setting current;
            private int index;

            internal Enumerator( SettingsCollection collection ) {
                this.collection = collection;
                index = -1;
            }

            public KeyValuePair<string, string> Current {
                get {
                    return new KeyValuePair<string, string>( current.Key, current.Value );
                }
            }

            object System.Collections.IEnumerator.Current {
                get { return Current; }
            }

            public bool MoveNext() {
                // Current is cleared first, so a finished enumerator no longer holds the last
                // item.
                current = null;
                index++;
                lock( collection.items ) {
                    if( index >= collection.items.Count ) return false;
                    current = collection.items[index];
                }
                return true;
            }

            public void Reset() {
                index = -1;
            }

            public void Dispose() {
            }
        }
	}
}
