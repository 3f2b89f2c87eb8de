/*
 * Writes report rows as UTF-8 CSV through a CsvFormat whose first row is flagged as a header.
 * Setup rebuilds that format's column list from the report's display names on each output, and
 * Write then emits one line per item with one field per column, in column order.
 */
namespace Telnovik.Reporting {
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Telnovik.Utils;
    using Telnovik.Utils.IO;

    /// <summary>
    /// CSV出力フォーマッタ
    /// </summary>
    public class CsvOutputFormatter : DataOutputFormatter {
        public CsvOutputFormatter()
            : base("text/csv")
    {
        CSVFormat = new CsvFormat(Encoding.UTF8) {
            FirstRowIsHeader = true,
        };
    }

    public CsvFormat CSVFormat { get; private set; }

    protected override void Setup<TRow>(DataOutputResult<TRow> data) {
        CSVFormat.Columns.Clear();
        CSVFormat.Columns.AddRange(
            from col in data.Columns
            select new CSVColumnFormat(col.DisplayColumnName)
        );
    }

    protected override void Write<TRow>(Stream stream, DataOutputResult<TRow> data) {
        using(var writer = CSVFormat.CreateWriter(stream)) {
            foreach(var row in data.Items) {
                foreach(var col in data.Columns) {
                    // The cast picks Write(object); a plain string argument would bind to
                    // Write(string format, params object[]) and be parsed as a format string, so a
                    // value such as "{a}" would throw.
                    writer.Write((object)col.GetColumnValue(row));
                }
                writer.WriteLine();
            }
        }
    }
}
}
