/*
 * Header column definitions and the list that holds them. A column has a name and a rule for
 * normalizing empty text. The collection wraps a List and raises Changed after every Insert,
 * RemoveAt, indexer set, Add, Clear and successful Remove, which is how TextDataSettings learns of
 * edits.
 */
namespace Telnovik.Utils.IO {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// ヘッダーのカラム定義
    /// </summary>
    public abstract class TextHeaderColumn {
        public string Name { get; private set; }

        /// <summary>
        /// 空文字列をnullとして扱うかどうか
        /// </summary>
        public bool EmptyToNull { get; set; }

        public TextHeaderColumn(string name) {
            Name = name;
        }

        public virtual string Format(string text) {
            // Null and empty input become null when EmptyToNull is set and "" otherwise; any other
            // text, including whitespace, is returned unchanged.
            if(String.IsNullOrEmpty(text)) return EmptyToNull ? null : ""; else return text;
        }
    }

    /// <summary>
    /// カラム定義のコレクション
    /// </summary>
    public class TextHeaderColumnCollection : IList<TextHeaderColumn> {
        List<TextHeaderColumn> store = new List<TextHeaderColumn>();

        /// <summary>
        /// Because the constructor is internal, code outside the assembly can only obtain a
        /// collection from an owner such as TextDataSettings.
        /// </summary>
        internal TextHeaderColumnCollection() {
        }

        /// <summary>
        /// Passes the collection itself as the argument.
        /// </summary>
        public event Action<object> Changed;

        protected void OnChanged() {
            if(Changed != null)
                Changed(this);
        }

        public int IndexOf(TextHeaderColumn item) {
            return store.IndexOf(item);
        }

        public void Insert(int index, TextHeaderColumn item) {
            store.Insert(index, item);
            OnChanged();
        }

        public void RemoveAt(int index) {
            store.RemoveAt(index);
            OnChanged();
        }

        public TextHeaderColumn this[int index] {
            get { return store[index]; }
            set {
                store[index] = value;
                OnChanged();
            }
        }

        public void Add(TextHeaderColumn item) {
            store.Add(item);
            OnChanged();
        }

        public void Clear() {
            store.Clear();
            OnChanged();
        }

        public bool Contains(TextHeaderColumn item) {
            return store.Contains(item);
        }

        /// <summary>
        /// Read-only members such as CopyTo and Contains do not raise Changed.
        /// </summary>
        public void CopyTo(TextHeaderColumn[] array, int arrayIndex) {
            store.CopyTo(array, arrayIndex);
        }

        public int Count {
            get { return store.Count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public bool Remove(TextHeaderColumn item) {
            // Raises Changed only when an item was actually removed.
            if(store.Remove(item)) {
                OnChanged();
                return true;
            } else return false;
        }

        public IEnumerator<TextHeaderColumn> GetEnumerator() {
            return store.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
