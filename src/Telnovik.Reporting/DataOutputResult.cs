/*
 * Holds the rows and column definitions for one report and turns them into bytes through a chosen
 * formatter. The non-generic base lets callers keep a result without knowing its row type; the
 * typed GetBytes override hands the typed result back to the formatter's generic GetBytes. Create
 * wraps a sequence, and chained DefineColumn calls append columns in output order. Items is
 * enumerated on each output, so a deferred query runs again every time.
 */
namespace Telnovik.Reporting {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// データ出力結果
    /// </summary>
    public abstract class DataOutputResult {
        /// <summary>
        /// データの書式を指定しバイト列として取り出します。
        /// </summary>
        public abstract byte[] GetBytes(DataOutputFormatter format);

        /// <summary>
        /// データ出力結果を初期化します。
        /// </summary>
        public static DataOutputResult<T> Create<T>(IEnumerable<T> source) where T : class {
            return new DataOutputResult<T>() {
                Items = source
            };
        }

        protected DataOutputResult() {}
    }

    /// <summary>
    /// データ出力結果
    /// </summary>
    /// <typeparam name="TRow"></typeparam>
    public class DataOutputResult<TRow> : DataOutputResult where TRow : class {
        public DataOutputResult() {
            Columns = new List<DataOutputColumn<TRow>>();
        }

        /// <summary>
        /// 出力データの列定義を取得します
        /// </summary>
        public List<DataOutputColumn<TRow>> Columns { get; private set; }
        
        /// <summary>
        /// 出力するデータ行を取得します
        /// </summary>
        public IEnumerable<TRow> Items { get; set; }

        /// <summary>
        /// When selector is null the value comes from the row property named by name; displayName
        /// defaults to name, and the default "{0}" writes the value unformatted.
        /// </summary>
        public DataOutputResult<TRow> DefineColumn(string name, Func<TRow, object> selector = null, string displayName = null, string format = "{0}", IFormatProvider provider = null) {
            Columns.Add(new DataOutputColumn<TRow> {
                ColumnName = name,
                DisplayColumnName = displayName ?? name,
                Format = format,
                FormatProvider = provider,
                GetValue = selector
            });

            return this;
        }

        public DataOutputResult<TRow> DefineColumn(Func<TRow, object> selector, string displayName = null, string format = "{0}", IFormatProvider provider = null) {
            // The empty name means this column's values come from the selector instead of a
            // property lookup.
            return DefineColumn("", selector, displayName, format, provider);
        }

        /// <summary>
        /// データの書式を指定しバイト列として取り出します。
        /// </summary>
        public override byte[] GetBytes(DataOutputFormatter format) {
            return format.GetBytes<TRow>(this);
        }
    }
}
