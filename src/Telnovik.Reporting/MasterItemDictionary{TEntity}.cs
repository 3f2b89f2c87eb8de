/*
 * Keeps two lookups for master data: entities by integer id, and per-date codes keyed by the pair
 * of date and id. A code can be registered only for an id whose entity was added first, so
 * entities must be loaded before their codes. Lookups return an empty string for a null id and
 * MasterItemDictionary.ERROR_VALUE for an unknown key.
 */
using System.Collections.Generic;
using System;

namespace Telnovik.Reporting {
    public class MasterItemDictionary<TEntity> {
        readonly Dictionary<int, TEntity> items = new Dictionary<int, TEntity>();
        /// <summary>
        /// Codes keyed by (date, id); the date must match exactly for a lookup to hit.
        /// </summary>
        readonly Dictionary<Tuple<DateTime, int>, string> rireki = new Dictionary<Tuple<DateTime, int>, string>();

        /// <summary>
        /// エンティティから名前を取り出す方法をセットする
        /// </summary>
        public Func<TEntity, string> GetNameProc { get; set; }

        public string GetCode(DateTime regymd, int? id) {
            if (id == null) return "";
            string value;
            if (rireki.TryGetValue(Tuple.Create(regymd, id.Value), out value))
                return value;
            else
                return MasterItemDictionary.ERROR_VALUE;
        }

        public string GetName(int? id) {
            return GetName(id, GetNameProc);
        }

        public string GetName(int? id, Func<TEntity, string> selector) {
            if (id == null) return "";
            TEntity value;
            if (items.TryGetValue(id.Value, out value))
                return selector(value);
            else
                return MasterItemDictionary.ERROR_VALUE;
        }

        /// <summary>
        /// マスターデータを追加
        /// </summary>
        public void Add(int id, TEntity item) {
            items.Add(id, item);
        }

        public void Add(DateTime regymd, int id, string code) {
            if (!items.ContainsKey(id))
                throw new KeyNotFoundException();
            // Indexer assignment, so registering the same date and id again replaces the earlier
            // code.
            rireki[Tuple.Create(regymd, id)] = code;
        }

        public bool ContainsRireki(DateTime regymd, int id) {
            return rireki.ContainsKey(Tuple.Create(regymd, id));
        }
    }

}
