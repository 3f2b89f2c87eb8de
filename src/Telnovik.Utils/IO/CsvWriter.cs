/*
 * Writes CSV text through a StreamWriter wrapped around the base stream, with ColumnSeparator
 * between fields and LineSeparator after each row. Open requires at least one column and builds
 * exceptChars before any row is written. Any of these characters in an Auto column's value forces
 * enclosure. Each value is enclosed according to its column's Enclose mode, and enclosers inside
 * it are doubled.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.IO;
	using System.Text;
	using System.Diagnostics;
	using System.Collections.Generic;

	/// <summary>
	/// CSV形式ファイルを生成します。
	/// </summary>
	public class CsvWriter : TextDataWriter {

		/// <summary>
		/// CSVファイル形式設定情報プロパティ。
		/// </summary>
		public CsvFormat Format {
			get { return Setting as CsvFormat; }
		}

		/// <summary>
		/// CSVファイル作成を初期化。
		/// </summary>
		/// <param name="baseStream">CSV情報書込み先基底ストリーム。</param>
		/// <param name="format">CSV書式情報。</param>
		public CsvWriter(Stream baseStream, CsvFormat format)
			: base(baseStream, format) { }

		TextWriter writer;

		/// <summary>
		/// CSVファイル作成を開く。
		/// </summary>
		public override void Open() {
			if (Format.Columns.Count < 1) throw new ArgumentException("no columns defained");
			// The set removes duplicates; with default settings it holds the comma, the newline
			// characters, the double quote and a space.
			var excepts = new HashSet<char>();
			excepts.Add(Format.ColumnSeparator);
			excepts.AddRange(Format.LineSeparator);
			excepts.Add(Format.StringEncloser);
			excepts.AddRange(Format.MustEnclosingChars);
			exceptChars = new List<char>(excepts).ToArray();
			writer = new StreamWriter(BaseStream, Format.Encoding);
			base.Open();
		}

		/// <summary>
		/// CSVファイル作成を閉じる。
		/// </summary>
		public override void Close() {
			// Closing the StreamWriter flushes it and also closes the underlying stream before
			// base.Close runs.
			if (writer != null) writer.Close();
			base.Close();
		}

		/// <summary>
		/// Pushes buffered text to the base stream; before Open there is no writer and nothing
		/// happens.
		/// </summary>
		public override void Flush() {
			if (writer != null) writer.Flush();
		}

		/// <summary>
		/// CSV出力の開始時に実行されるコールバック処理。
		/// </summary>
		protected override void WriteLeadingText() {
			base.WriteLeadingText();

			Debug.Assert(writer != null);
			// The header row goes through the same Write and WriteLine calls used for data rows.
			if (Format.FirstRowIsHeader) {
				foreach (var c in Format.Columns)
					Write(c.Name);
				WriteLine();
			}
		}

		/// <summary>
		/// 列データを書き込む。
		/// </summary>
		/// <param name="index">列インデックス。</param>
		/// <param name="field">列値。</param>
		protected override void WriteColumn(int index, string field) {
			Debug.Assert(writer != null);
			writer.Write(FormatData(field, GetColumn<CSVColumnFormat>(index)));
		}

		/// <summary>
		/// 列区切り出力を行う。
		/// </summary>
		protected override void WriteColumnSeparator() {
			writer.Write(Format.ColumnSeparator);
		}

		/// <summary>
		/// 行区切り出力を行う。
		/// </summary>
		protected override void WriteLineSeparator() {
			writer.Write(Format.LineSeparator);
		}

		/// <summary>
		/// 値文字列をファイル書式に合わせて整形してファイルに書込みます。
		/// </summary>
		/// <param name="value">書式化する文字列。</param>
		/// <param name="fmt">列書式情報。</param>
		/// <returns>整形後の文字列。</returns>
		private string FormatData(string value, CSVColumnFormat fmt) {
			switch (fmt.Enclose) {
				case CSVColumnEnclosingMode.None:
					return value;
				case CSVColumnEnclosingMode.Always:
					break;
				case CSVColumnEnclosingMode.Auto:
				default:
					// Example: the value say "hi" contains a space and the encloser, so Auto
					// writes "say ""hi"""; a plain 42 is written as it is.
					if (value.IndexOfAny(exceptChars) < 0) {
						return value;
					}
					break;
			}

			var es = Format.StringEncloser.ToString();
			var esc = es + es;
			return es + value.Replace(es, esc) + es;
		}

		private char[] exceptChars;
	}
}
