/*
 * Keeps key/value pairs in a hash dictionary for lookup and in a parallel key list for insertion
 * order, and raises change events after each Add, Remove and Clear. Each of these methods changes
 * both stores before NotifyCollectionChanged runs, so handlers already see the new state.
 * Enumeration walks the key list and looks each value up, so entries come out in the order they
 * were added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace FennoVex.helper
{
    /// <summary>
    /// A dictionary that keeps its entries in insertion order and tells bound lists about every
    /// change; it enumerates its entries as KeyValuePairs.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>,
        INotifyCollectionChanged, INotifyPropertyChanged
    {
        private Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();
        /// <summary>
        /// Holds exactly the keys of _dictionary, in insertion order; every mutator here changes
        /// both collections so the two stay in step.
        /// </summary>
        private List<TKey> _keys = new List<TKey>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        /// <summary>
        /// Throws like a dictionary when the key is already present.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            // The dictionary is updated first, so a duplicate key throws before the list is
            // touched and the two stores still agree.
            _dictionary.Add(key, value);
            _keys.Add(key);
            // The reported index is the new key's list position, the last one: with three keys
            // already present, the added pair is reported at index 3.
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                new KeyValuePair<TKey, TValue>(key, value), _keys.Count - 1));
        }

        public bool Remove(TKey key)
        {
            TValue value;
            if (!_dictionary.TryGetValue(key, out value))
                return false;
            // IndexOf is a linear search, so removal takes time in proportion to the key count;
            // the index must be read before RemoveAt so the event can report where the entry was.
            int index = _keys.IndexOf(key);
            _dictionary.Remove(key);
            _keys.RemoveAt(index);
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                new KeyValuePair<TKey, TValue>(key, value), index));
            return true;
        }

        public void Clear()
        {
            _dictionary.Clear();
            _keys.Clear();
            // Reset carries no items or index, so listeners must reread the whole collection.
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (TKey key in _keys)
            {
                // The List enumerator throws InvalidOperationException if Add, Remove or Clear
                // runs while this loop is still being consumed.
                yield return new KeyValuePair<TKey, TValue>(key, _dictionary[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void NotifyCollectionChanged(NotifyCollectionChangedEventArgs eArgs)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, eArgs);
            if (PropertyChanged != null)
            {
                // Count and "Item[]", the name bindings use for the indexer, are raised on every
                // change so bindings to either refresh.
                PropertyChanged(this, new PropertyChangedEventArgs("Count"));
                PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
    }
}
