/*
 * A keyed list whose string key comes either from a supplied delegate or from INamedItem.Name.
 * Keys are compared ordinally, ignoring case unless ignoreCase is false or another comparer is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Telnovik.Utils {
    public class NamedList<T> : KeyedCollection<String, T> {
        private Func<T, string> keyForItem;

        public NamedList(StringComparer comparer)
          : this(null, comparer) {
            // Without a delegate, keys come from INamedItem, and this is checked only in debug
            // builds.
            Debug.Assert(typeof(INamedItem).IsAssignableFrom(typeof(T)));
        }

        public NamedList(Boolean ignoreCase = true)
            : this(null, ignoreCase) {
            Debug.Assert(typeof(INamedItem).IsAssignableFrom(typeof(T)));
        }

        public NamedList(Func<T, string> keyForItem, StringComparer comparer)
            : base(comparer) {
            this.keyForItem = keyForItem;
        }

        public NamedList(Func<T, string> keyForItem, Boolean ignoreCase = true)
            : this(keyForItem, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal) {
        }

        protected override string GetKeyForItem(T item) {
            if (keyForItem != null) return keyForItem(item);
            // Without a delegate, T has to implement INamedItem, because the as cast gives null
            // otherwise.
            return (item as INamedItem).Name;
        }

        public U GetAs<U>(String key) where U : T {
            return (U)this[key];
        }

        public Boolean TryGetValue(String key, out T value) {
            // Dictionary is null until the collection creates its lookup table, for example while
            // it is still empty. In that case the indexer is tried and its exception becomes
            // false.
            if (Dictionary != null) {
                return Dictionary.TryGetValue(key, out value);
            } else {
                try {
                    value = this[key];
                    return true;
                } catch {
                    value = default(T);
                    return false;
                }
            }
        }
    }
}
