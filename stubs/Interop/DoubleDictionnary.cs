// Stand-in for Tools.Collection (the maker's collections): a dictionary keyed by two keys.
using System.Collections.Generic;

namespace Tools.Collection
{
    public class DoubleDictionnary<TKey1, TKey2, TValue>
    {
        private readonly Dictionary<KeyValuePair<TKey1, TKey2>, TValue> values = new Dictionary<KeyValuePair<TKey1, TKey2>, TValue>();

        public TValue this[TKey1 key1, TKey2 key2]
        {
            get { return values[new KeyValuePair<TKey1, TKey2>(key1, key2)]; }
            set { values[new KeyValuePair<TKey1, TKey2>(key1, key2)] = value; }
        }

        public bool ContainsKeys(TKey1 key1, TKey2 key2)
        {
            return values.ContainsKey(new KeyValuePair<TKey1, TKey2>(key1, key2));
        }
    }
}
