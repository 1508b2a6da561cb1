using System;
using System.Collections;
using System.Collections.Generic;

namespace FennoVex.helper
{
    /// <summary>
    /// A dictionary whose entries are kept sorted by the given comparer; the comparer also decides
    /// which keys are equal.
    /// </summary>
    public class ObservableSortedDictionary<TKey, TValue>
    {
        private List<DictionaryEntry> _entries = new List<DictionaryEntry>();
        private IComparer<DictionaryEntry> _comparer;

        public ObservableSortedDictionary(IComparer<DictionaryEntry> comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOf(key);
                if (index < 0)
                    throw new KeyNotFoundException("no entry with key " + key);
                return (TValue)_entries[index].Value;
            }
        }

        public bool ContainsKey(TKey key)
        {
            return IndexOf(key) >= 0;
        }

        /// <summary>
        /// Throws ArgumentException when the key is already present.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            int index = IndexOf(key);
            if (index >= 0)
                throw new ArgumentException("an entry with the same key already exists: " + key);
            _entries.Insert(~index, new DictionaryEntry(key, value));
        }

        public bool Remove(TKey key)
        {
            int index = IndexOf(key);
            if (index < 0)
                return false;
            _entries.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// The entry's index, or the complement of the index where it would go.
        /// </summary>
        private int IndexOf(TKey key)
        {
            return _entries.BinarySearch(new DictionaryEntry(key, null), _comparer);
        }
    }
}
