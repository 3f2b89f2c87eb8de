/*
 * A generic IDictionary over the non-generic System.Collections.Specialized.OrderedDictionary, so
 * entries enumerate in insertion order. Keys and values are stored as object and cast back to TKey
 * and TValue on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telnovik.Utils {
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue> {
        private System.Collections.Specialized.OrderedDictionary backend = new System.Collections.Specialized.OrderedDictionary();

        public OrderedDictionary() { }

        public OrderedDictionary(IEnumerable<KeyValuePair<TKey, TValue>> source) {
            foreach (var kv in source) backend.Add(kv.Key, kv.Value);
        }

        #region IDictionary<TKey,TValue> メンバ

        public void Add(TKey key, TValue value) {
            // Adding an existing key throws ArgumentException from the backing store.
            backend.Add(key, value);
        }

        public bool Remove(TKey key) {
            // The Contains check lets Remove report whether a key was present.
            if (!backend.Contains(key)) return false;
            backend.Remove(key);
            return true;
        }

        public bool ContainsKey(TKey key) {
            return backend.Contains(key);
        }

        public ICollection<TKey> Keys {
            get {
                // Keys and Values return read-only copies taken at the time of the call, so later
                // changes to the dictionary do not show in them.
                return backend.Keys.Cast<TKey>().ToList().AsReadOnly();
            }
        }

        public ICollection<TValue> Values {
            get {
                return backend.Values.Cast<TValue>().ToList().AsReadOnly();
            }
        }

        public bool TryGetValue(TKey key, out TValue value) {
            if (backend.Contains(key)) {
                value = (TValue)backend[key];
                return true;
            } else {
                value = default(TValue);
                return false;
            }
        }

        public TValue this[TKey key] {
            get {
                // The backing indexer gives null for an unknown key, so this explicit check is
                // what raises KeyNotFoundException.
                if (!backend.Contains(key)) throw new KeyNotFoundException();
                return (TValue)backend[key];
            }
            set {
                // Setting an unknown key adds it at the end, and setting an existing key replaces
                // its value in place.
                backend[key] = value;
            }
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> メンバ

        public void Add(KeyValuePair<TKey, TValue> item) {
            backend.Add(item.Key, item.Value);
        }

        public void Clear() {
            backend.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item) {
            // A pair counts as present only if the key exists and the stored value equals
            // item.Value under the default equality comparer.
            return backend.Contains(item.Key) && EqualityComparer<TValue>.Default.Equals((TValue)backend[item.Key], item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
            // Pairs are written in insertion order, starting at arrayIndex.
            foreach (var kv in this) array[arrayIndex++] = kv;
        }

        public int Count {
            get { return backend.Count; }
        }

        public bool IsReadOnly {
            get { return backend.IsReadOnly; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) {
            // The entry is removed only when both key and value match.
            if (!Contains(item)) return false;
            backend.Remove(item.Key);
            return true;
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> メンバ

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
            // Enumeration is lazy and walks the backing store directly.
            foreach (System.Collections.DictionaryEntry de in backend) {
                yield return new KeyValuePair<TKey, TValue>((TKey)de.Key, (TValue)de.Value);
            }
        }

        #endregion

        #region IEnumerable メンバ

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        #endregion

    }
}
