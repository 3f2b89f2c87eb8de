/*
 * Base for output formats, with a lazily built, case-insensitive registry keyed by file extension
 * that holds one shared instance per format. GetBytes is the entry point: under a lock on the
 * formatter it calls Setup to configure the format for the given result, then Write to fill an
 * in-memory stream, and returns the stream's bytes.
 */
namespace Telnovik.Reporting {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// データ出力フォーマッタ
    /// </summary>
    public abstract class DataOutputFormatter {
        /// <summary>
        /// Lazy defers building the registry and its formatter instances until Formatters is first
        /// read; its default mode builds it once even when first accessed from several threads.
        /// </summary>
        private static Lazy<IDictionary<string, DataOutputFormatter>> _formatters = new Lazy<IDictionary<string, DataOutputFormatter>>(Create);

        /// <summary>
        /// サポートされているフォーマットを取得します
        /// </summary>
        public static IDictionary<string, DataOutputFormatter> Formatters { get { return _formatters.Value; } }

        private static IDictionary<string, DataOutputFormatter> Create() {
            // Lookups ignore case, so ".CSV" and ".csv" find the same formatter instance.
            return new Dictionary<string, DataOutputFormatter>(StringComparer.CurrentCultureIgnoreCase) {{ ".csv", new CsvOutputFormatter() }};
        }

        /// <summary>
        /// 出力形式の初期化
        /// </summary>
        protected abstract void Setup<TRow>(DataOutputResult<TRow> data) where TRow : class;

        /// <summary>
        /// 指定出力ストリームにデータを書き出します。
        /// </summary>
        protected abstract void Write<TRow>(Stream stream, DataOutputResult<TRow> data) where TRow : class;

        public DataOutputFormatter(string type) {
            this.ContentType = type;
        }

        /// <summary>
        /// 出力するコンテントタイプを取得します。
        /// </summary>
        public string ContentType { get; protected set; }

        /// <summary>
        /// バイト単位データを取得します。
        /// </summary>
        public virtual byte[] GetBytes<TRow>(DataOutputResult<TRow> data) where TRow : class {
            // フォーマッタは共有されるので、初期化から書き出しまでを一度に一つだけ行う
            lock(this) {
                Setup<TRow>(data);

                using(var stream = new MemoryStream()) {
                    Write<TRow>(stream, data);
                    // ToArray still returns the written bytes even if the writer has already
                    // closed the stream.
                    return stream.ToArray();
                }
            }
        }
    }
}
