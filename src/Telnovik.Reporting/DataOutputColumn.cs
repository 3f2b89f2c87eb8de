/*
 * Describes one report column: how a value is taken from a row and how it is turned into text.
 * GetColumnValue reads the value through a delegate, building one from the named public property
 * on first use, and hands the value to FormatValue.
 */
namespace Telnovik.Reporting {
    using System;
    using System.Linq.Expressions;
    using System.Reflection;

    /// <summary>
    /// 出力カラム
    /// </summary>
    /// <typeparam name="TRow">行エンティティ</typeparam>
    public class DataOutputColumn<TRow> {
        public DataOutputColumn() {
        }

        /// <summary>
        /// エンティティ上のプロパティ名
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// 見出し行に出力される名称
        /// </summary>
        public string DisplayColumnName { get; set; }

        /// <summary>
        /// 書式文字列
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// 書式プロバイダ
        /// </summary>
        public IFormatProvider FormatProvider { get; set; }

        /// <summary>
        /// 指定の行から値を取得します。
        /// </summary>
        public Func<TRow, object> GetValue;

        /// <summary>
        /// 指定行の値を文字列形式で取得します。
        /// </summary>
        public virtual string GetColumnValue(TRow row) {
            // Without a selector the column uses reflection on ColumnName, which must match a
            // public property exactly; the built delegate is stored in GetValue, so the lookup
            // runs once per column object.
            if (GetValue == null) {
                var pi = typeof (TRow).GetProperty(ColumnName);
                GetValue = r => pi.GetValue(r);
            }
            return FormatValue(GetValue(row));
        }

        /// <summary>
        /// この値を整形します。
        /// </summary>
        protected virtual string FormatValue(object value) {
            // Format is the whole composite string, so with "{0:N0}", 1234 and an
            // invariant-culture provider the result is "1,234"; without a provider the current
            // culture applies.
            if (FormatProvider == null) return String.Format(Format, value); else return String.Format(FormatProvider, Format, value);
        }
    }
}
