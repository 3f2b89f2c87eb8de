/*
 * Represents one parsed line of a text data file as a read-only set of fields, reachable by
 * position or by column name. The constructor pairs each raw item with the header column at the
 * same position, keeps the fields in a list in file order, and indexes those with a non-empty name
 * in a sorted dictionary. The row is exposed as a plain sequence and as two dictionaries, one
 * keyed by name and one by position; every mutating member throws NotSupportedException.
 */
namespace Telnovik.Utils.IO {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.Linq;

    /// <summary>
    /// テキストファイルのデータ行
    /// </summary>
    public class TextDataRow : IEnumerable<TextDataColumn>, IDictionary<string, TextDataColumn>, IDictionary<int, TextDataColumn> {
        /// <summary>
        /// Takes the header columns from the settings, so the item count must match the settings'
        /// column count.
        /// </summary>
        internal TextDataRow(TextDataSettings setting, string[] items)
            : this(setting.Columns, items)
        {
        }

        List<TextDataColumn> columns = new List<TextDataColumn>();
        /// <summary>
        /// Name index, sorted by the default string comparer, so the name-keyed view enumerates in
        /// name order rather than file order.
        /// </summary>
        IDictionary<string, TextDataColumn> index = new SortedDictionary<string, TextDataColumn>();

        internal TextDataRow(TextHeaderColumnCollection columns, string[] items) 
        {
            // Checked only in debug builds; in release, more items than columns throw when reading
            // columns[i], and fewer items leave the extra header columns unused.
            Debug.Assert(columns.Count == items.Length);

            // Replaces the list from the field initializer with one sized to the item count.
            this.columns = new List<TextDataColumn>(items.Length);
            for(var i = 0; i < items.Length; i++) {
                var item = new TextDataColumn(i, columns[i], items[i]);

                this.columns.Add(item);
                // Two fields with the same non-empty name make the constructor throw, since Add
                // rejects duplicate keys; unnamed fields are reachable only by position.
                if(!String.IsNullOrEmpty(item.Name)) index.Add(item.Name, item);
            }
        }

        /// <summary>
        /// Counts every field, named or not, and also serves as the Count of the name-keyed view,
        /// so it can exceed the number of keys that view exposes.
        /// </summary>
        public int Count {
            get { return columns.Count; }
        }

        public TextDataColumn this[int index] {
            get { return columns[index]; }
            set { throw new NotSupportedException();  }
        }

        public TextDataColumn this[string key] {
            get { return index[key]; }
            set { throw new NotSupportedException(); }
        }

        public bool TryGetValue(string key, out TextDataColumn value) {
            return index.TryGetValue(key, out value);
        }

        /// <summary>
        /// Returns false instead of throwing for an out-of-range position, unlike the int indexer.
        /// </summary>
        public bool TryGetValue(int index, out TextDataColumn value) {
            value = null;

            if(0 <= index && index < columns.Count) {
                value = columns[index];
                return true;
            } else return false;
        }

        public IEnumerator<TextDataColumn> GetEnumerator() {
            return columns.GetEnumerator();
        }

        public bool IsReadOnly {
            get { return true; }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        //
        // IDictionary<string, TextDataColumn>
        // 
        #region IDictionary<string, TextDataColumn> メンバー

        void IDictionary<string, TextDataColumn>.Add(string key, TextDataColumn value) {
            throw new NotSupportedException();
        }

        bool IDictionary<string, TextDataColumn>.ContainsKey(string key) {
            return index.ContainsKey(key);
        }

        ICollection<string> IDictionary<string, TextDataColumn>.Keys {
            get { return index.Keys; }
        }

        bool IDictionary<string, TextDataColumn>.Remove(string key) {
            throw new NotSupportedException();
        }

        ICollection<TextDataColumn> IDictionary<string, TextDataColumn>.Values {
            get { return index.Values; }
        }

        #endregion

        #region ICollection<KeyValuePair<string,TextDataColumn>> メンバー

        void ICollection<KeyValuePair<string, TextDataColumn>>.Add(KeyValuePair<string, TextDataColumn> item) {
            throw new NotSupportedException();
        }

        void ICollection<KeyValuePair<string, TextDataColumn>>.Clear() {
            throw new NotSupportedException();
        }

        bool ICollection<KeyValuePair<string, TextDataColumn>>.Contains(KeyValuePair<string, TextDataColumn> item) {
            return index.Contains(item);
        }

        void ICollection<KeyValuePair<string, TextDataColumn>>.CopyTo(KeyValuePair<string, TextDataColumn>[] array, int arrayIndex) {
            index.CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<string, TextDataColumn>>.Remove(KeyValuePair<string, TextDataColumn> item) {
            throw new NotSupportedException();
        }

        IEnumerator<KeyValuePair<string, TextDataColumn>> IEnumerable<KeyValuePair<string, TextDataColumn>>.GetEnumerator() {
            return index.GetEnumerator();
        }
        #endregion

        // 
        // IDictionary<int, TextDataColumn>
        // 
        #region IDictionary<int,TextDataColumn> メンバー

        void IDictionary<int, TextDataColumn>.Add(int key, TextDataColumn value) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException; the public TryGetValue(int) answers the same question for
        /// a position.
        /// </summary>
        bool IDictionary<int, TextDataColumn>.ContainsKey(int key) {
            throw new NotSupportedException();
        }

        ICollection<int> IDictionary<int, TextDataColumn>.Keys {
            // Builds a new list of positions from 0 to Count-1 on each call; for three fields it
            // is [0, 1, 2].
            get { return Enumerable.Range(0, Count).ToList(); }
        }

        bool IDictionary<int, TextDataColumn>.Remove(int key) {
            throw new NotSupportedException();
        }

        ICollection<TextDataColumn> IDictionary<int, TextDataColumn>.Values {
            get { return columns; }
        }

        #endregion

        #region ICollection<KeyValuePair<int,TextDataColumn>> メンバー

        void ICollection<KeyValuePair<int, TextDataColumn>>.Add(KeyValuePair<int, TextDataColumn> item) {
            throw new NotSupportedException();
        }

        void ICollection<KeyValuePair<int, TextDataColumn>>.Clear() {
            throw new NotSupportedException();
        }

        bool ICollection<KeyValuePair<int, TextDataColumn>>.Contains(KeyValuePair<int, TextDataColumn> item) {
            TextDataColumn value;
            // A pair matches only if its position is in range and the field there equals the
            // pair's value.
            return TryGetValue(item.Key, out value) && value.Equals(item.Value);
        }

        void ICollection<KeyValuePair<int, TextDataColumn>>.CopyTo(KeyValuePair<int, TextDataColumn>[] array, int arrayIndex) {
            // Writes Count pairs starting at arrayIndex, each keyed by its field's position; the
            // array must have room for all of them.
            for(var i = 0; i < columns.Count; i++)
                array[arrayIndex + i] = new KeyValuePair<int, TextDataColumn>(i, columns[i]); 
        }

        bool ICollection<KeyValuePair<int, TextDataColumn>>.Remove(KeyValuePair<int, TextDataColumn> item) {
            throw new NotSupportedException();
        }

        IEnumerator<KeyValuePair<int, TextDataColumn>> IEnumerable<KeyValuePair<int, TextDataColumn>>.GetEnumerator() {
            // Pairs each field with its position, in file order.
            return columns.Select((col, index) => new KeyValuePair<int, TextDataColumn>(index, col)).GetEnumerator();
        }
        #endregion
    }
}
