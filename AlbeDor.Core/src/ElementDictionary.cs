/*
 * Wraps a private Dictionary keyed by long and exposes it as IDictionary<long, LcElement>, passing
 * every member straight to the inner dictionary through explicit interface casts. No member adds
 * validation, locking or events. Duplicate keys, missing keys and concurrent use therefore behave
 * exactly as they do for Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace AlbeDor.Core
{
    public class ElementDictionary : IDictionary<long, LcElement>
    {
        /// <summary>
        /// The only state. Every member reads or writes this instance, so the wrapper keeps nothing
        /// of its own.
        /// </summary>
        Dictionary<long, LcElement> _dict  = new Dictionary<long, LcElement>();

        public LcElement this[long key] 
        {
            // Getting a missing key throws KeyNotFoundException. Setting an existing key replaces
            // its element instead of throwing, unlike Add.
            get => ((IDictionary<long, LcElement>)_dict)[key]; 
            set => ((IDictionary<long, LcElement>)_dict)[key] = value; 
        }

        public ICollection<long> Keys => ((IDictionary<long, LcElement>)_dict).Keys;

        public ICollection<LcElement> Values => ((IDictionary<long, LcElement>)_dict).Values;

        public int Count => ((ICollection<KeyValuePair<long, LcElement>>)_dict).Count;

        public bool IsReadOnly => ((ICollection<KeyValuePair<long, LcElement>>)_dict).IsReadOnly;

        /// <summary>
        /// Throws ArgumentException when the key is already present; use the indexer to overwrite
        /// an entry.
        /// </summary>
        public void Add(long key, LcElement value)
        {
            ((IDictionary<long, LcElement>)_dict).Add(key, value);
        }

        public void Add(KeyValuePair<long, LcElement> item)
        {
            ((ICollection<KeyValuePair<long, LcElement>>)_dict).Add(item);
        }

        public void Clear()
        {
            ((ICollection<KeyValuePair<long, LcElement>>)_dict).Clear();
        }

        /// <summary>
        /// Matches on both key and value, and compares the value with the default equality comparer
        /// for LcElement.
        /// </summary>
        public bool Contains(KeyValuePair<long, LcElement> item)
        {
            return ((ICollection<KeyValuePair<long, LcElement>>)_dict).Contains(item);
        }

        public bool ContainsKey(long key)
        {
            return ((IDictionary<long, LcElement>)_dict).ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<long, LcElement>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<long, LcElement>>)_dict).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumeration order comes from the inner Dictionary, which does not guarantee insertion
        /// order.
        /// </summary>
        public IEnumerator<KeyValuePair<long, LcElement>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<long, LcElement>>)_dict).GetEnumerator();
        }

        public bool Remove(long key)
        {
            return ((IDictionary<long, LcElement>)_dict).Remove(key);
        }

        public bool Remove(KeyValuePair<long, LcElement> item)
        {
            return ((ICollection<KeyValuePair<long, LcElement>>)_dict).Remove(item);
        }

        /// <summary>
        /// Returns false and sets value to its default when the key is absent, as the MaybeNullWhen
        /// attribute tells callers.
        /// </summary>
        public bool TryGetValue(long key, [MaybeNullWhen(false)] out LcElement value)
        {
            return ((IDictionary<long, LcElement>)_dict).TryGetValue(key, out value);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)_dict).GetEnumerator();
        }
    }
}
