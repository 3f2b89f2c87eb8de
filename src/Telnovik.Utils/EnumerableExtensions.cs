/*
 * Extension helpers for sequences, collections and dictionaries: paging, chunking, key/value
 * projection, joining, hex formatting, bulk adds, dictionary lookups with fallbacks and conversion
 * to NamedList. The fixed-count Buffer works by handing a counting predicate to the
 * predicate-based Buffer. Each GetOrCreate and GetOrDefault overload without a factory forwards to
 * the overload that takes one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Telnovik.Utils {
    public static class EnumerableExtensions {

        /// <summary>
        /// Page numbers start at 1, and an index or size below 1 is raised to 1. So pageIndex 3
        /// with pageSize 10 skips 20 items and takes the next 10.
        /// </summary>
        public static IEnumerable<T> PageOf<T>(this IEnumerable<T> source, int pageIndex, int pageSize) {
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 1;
            return source.Skip((pageIndex - 1) * pageSize).Take(pageSize);
        }

        /// <summary>
        /// Same arithmetic as the sequence version, but on IQueryable, so Skip and Take stay part
        /// of the query for its provider.
        /// </summary>
        public static IQueryable<T> PageOf<T>(this IQueryable<T> source, int pageIndex, int pageSize) {
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 1;
            return source.Skip((pageIndex - 1) * pageSize).Take(pageSize);
        }

        /// <summary>
        /// The predicate counts down from count and resets. With count 3, n goes 2, 1, then 0 and
        /// back to 3, so every third element closes a chunk and a shorter final chunk holds any
        /// remainder.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Buffer<T>(this IEnumerable<T> sequence, int count) {
            int n = count;
            return sequence.Buffer(t => {
                --n;
                if (n == 0) n = count;
                return n == count;
            });
        }

        /// <summary>
        /// The element for which chopper returns true ends its chunk and is included in it. A fresh
        /// list is started after each yield, so yielded chunks are never reused, and an empty
        /// sequence yields nothing.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Buffer<T>(this IEnumerable<T> sequence, Func<T, bool> chopper) {
            var buffer = new List<T>();
            foreach (var t in sequence) {
                buffer.Add(t);
                if (chopper(t)) {
                    yield return buffer;
                    buffer = new List<T>();
                }
            }
            if (buffer.Count > 0) yield return buffer;
        }

        public static IEnumerable<KeyValuePair<TKey, TValue>> ZipSelect<T, TKey, TValue>(
                this IEnumerable<T> source,
                Expression<Func<T, TKey>> keySelector,
                Expression<Func<T, TValue>> valueSelector
            ) {
            // Compilation happens inside the iterator, so it is deferred until enumeration starts
            // and is repeated for each enumeration.
            var getKey = keySelector.Compile();
            var getValue = valueSelector.Compile();

            foreach (var e in source) {
                yield return new KeyValuePair<TKey, TValue>(getKey(e), getValue(e));
            }
        }

        public static string Join(this IEnumerable<string> source, string separator) {
            return string.Join(separator, source.ToArray());
        }

        public static string ToHex(this byte[] source, char? separator = null) {
            var step = separator.HasValue ? 3 : 2;
            // With a separator each byte takes three characters, the third being the separator.
            var chars = new char[source.Length * step];
            for (var i = 0; i < source.Length; i++) {
                chars[i * step] = "0123456789ABCDEF"[(source[i] >> 4)];
                chars[i * step + 1] = "0123456789ABCDEF"[(source[i] & 0x0F)];
                if (separator.HasValue) chars[i * step + 2] = separator.Value;
            }
            // The length drops the trailing separator: bytes 1F and A0 with ':' fill six
            // characters and keep five, giving "1F:A0". Without a separator step is 2 and every
            // character is kept, and an empty array gives an empty string.
            return new string(chars, 0, Math.Max(chars.Length + 2 - step, 0));
        }

        public static void AddRange<T>(this ICollection<T> source, params T[] values) {
            foreach (var v in values) source.Add(v);
        }

        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> values) {
            foreach (var v in values) source.Add(v);
        }

        /// <summary>
        /// 指定されたキーに対応する値を返します。
        /// </summary>
        /// <returns>キーが見つからなかったときは、既定の新しいオブジェクトを作成して返します。</returns>
        public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : new() {
            return dict.GetOrCreate(key, () => new TValue());
        }

        /// <summary>
        /// 指定されたキーに対応する値を返します。
        /// </summary>
        /// <returns>キーが見つからなかったときは、creator で作成した値を返します。</returns>
        public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> creator) {
            TValue value;
            // A missing key gets a value from creator, which is stored in the dictionary before it
            // is returned.
            if (!dict.TryGetValue(key, out value)) dict.Add(key, value = creator());
            return value;
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) {
            return dict.GetOrDefault(key, () => default(TValue));
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> creator) {
            TValue value;
            // Unlike GetOrCreate, the fallback value is returned without being added to the
            // dictionary.
            if (!dict.TryGetValue(key, out value)) value = creator();
            return value;
        }

        public static bool IsNullOrEmpty<T>(this T[] array) {
            return (array == null || array.Length == 0);
        }

        /// <summary>
        /// 名前付きリストを作成します。
        /// </summary>
        public static NamedList<T> ToNamedList<T>(this IEnumerable<T> source, bool ignoreCase = true) where T : INamedItem {
            // Items are keyed by INamedItem.Name, and case is ignored by default.
            var list = new NamedList<T>(ignoreCase);
            list.AddRange(source);
            return list;
        }

        /// <summary>
        /// 名前付きリストを作成します。
        /// </summary>
        public static NamedList<T> ToNamedList<T>(this IEnumerable<T> source, Func<T, string> keyForItem, bool ignoreCase = true) {
            // Keys come from keyForItem instead of INamedItem.
            var list = new NamedList<T>(keyForItem, ignoreCase);
            list.AddRange(source);
            return list;
        }


    }
}
