/*
 * Factory and extension methods that fill a MasterItemDictionary from queries, setting its name
 * delegate and adding entities by integer id and history entries by date, id and code.
 */
namespace Telnovik.Reporting {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// マスタデータ
    /// </summary>
    public static class MasterItemDictionary {
        public const string ERROR_VALUE = "E!";

        public static MasterItemDictionary<TEntity> Create<TEntity>(
            IEnumerable<TEntity> query, Func<TEntity, int> id, Func<TEntity, string> name) {
            var result = new MasterItemDictionary<TEntity>{
                GetNameProc = name
            };
                
            foreach(var i in query)
                result.Add(id(i), i);

            return result;
        }

        public static MasterItemDictionary<TEntity> Create<T,TEntity>(
            IEnumerable<T> query, Func<T, TEntity> entity, Func<T, int> id, Func<T, DateTime> regymd, Func<T, string> code, Func<TEntity, string> name) {
            var result = new MasterItemDictionary<TEntity> {
                GetNameProc = name
            };

            var ids = new HashSet<int>();
            foreach(var i in query) {
                if (ids.Add(id(i)))     // 履歴が複数行でもエンティティは一度だけ
                    result.Add(id(i), entity(i));
                // Runs for every row, including rows whose id was already seen.
                result.Add(regymd(i), id(i), code(i));
            }

            return result;
        }

        /// <summary>
        /// Adds one history entry per row of a separate query to an existing dictionary and returns
        /// the same instance, so calls can be chained after Create.
        /// </summary>
        public static MasterItemDictionary<TEntity> Attach<TEntity,TRireki>(
                this MasterItemDictionary<TEntity> dict, IEnumerable<TRireki> query, Func<TRireki, DateTime> regymd, Func<TRireki, string> code, Func<TRireki, int> id) {
            foreach(var i in query)
                dict.Add(regymd(i), id(i), code(i));

            return dict;
        }
    }
}
