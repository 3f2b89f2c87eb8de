/*
 * Parses CSV from a StreamReader one character at a time. Fields split on the column separator and
 * records on the line separator, but only outside enclosed text; enclosers are then stripped and
 * doubled ones unescaped. Open must run first: it creates the reader and, when there is a header
 * row, rebuilds the shared Format.Columns from that row. Each GetNextRow call reads one record and
 * fits it to the column count.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.IO;
	using System.Text;
	using System.Diagnostics;
	using System.Collections.Generic;

	/// <summary>
	/// CSVファイル読込み。
	/// </summary>
	public class CsvReader : TextDataReader {
		private TextReader reader;

		/// <summary>
		/// CSV形式情報。
		/// </summary>
		public CsvFormat Format {
			get { return Setting as CsvFormat; }
		}

		/// <summary>
		/// CSVファイル読込みを初期化。
		/// </summary>
		/// <param name="baseStream">CSV情報読込み元基底ストリーム。</param>
		/// <param name="format">CSV書式情報。</param>
		public CsvReader(Stream baseStream, CsvFormat format) : base(baseStream, format) {}

		/// <summary>
		/// ヘッダー情報
		/// </summary>
		public List<TextHeaderColumn> Headers { get; private set; }

		/// <summary>
		/// CSVファイル読込みを開く。
		/// </summary>
		public override void Open() {
			reader = new StreamReader(BaseStream, Format.Encoding);
			Debug.Assert(reader != null);

			if (Format.FirstRowIsHeader) {
				var header = ReadRow();
				Debug.Assert(header != null);
				Debug.Assert(header.Count > 0);
				Headers = new List<TextHeaderColumn>();
				// Existing columns are replaced, and each header cell becomes a CSVColumnFormat
				// with Auto enclosing.
				Format.Columns.Clear();
				foreach (var s in header) {
					var column = new CSVColumnFormat(s);
					Headers.Add(column);
					Format.Columns.Add(column);
				}
			} else {
				if (Format.Columns.Count < 1) throw new ArgumentException("no header defined.");
				Headers = null;
			}

			base.Open();
		}

		/// <summary>
		/// CSVファイル読込みを閉じる。
		/// </summary>
		public override void Close() {
			if (reader != null)
				reader.Close();
			base.Close();
		}

		/// <summary>
		/// 次行のCSV情報を取得。
		/// </summary>
		/// <returns>次行データ。</returns>
		protected override TextDataRow GetNextRow() {
			if (reader == null)
				return null;
			var data = ReadRow();
			if (data != null) {
				// With 3 columns, a,b,c,d drops d, and a,b gains an empty third value.
				if (data.Count > Format.Columns.Count) {
					// 設定された列数以上格納してあった場合、余ったデータを削除
					data.RemoveRange(Format.Columns.Count, data.Count - Format.Columns.Count);
				} else if (data.Count < Format.Columns.Count) {
					// 設定された列数に満たない場合、空文字を格納
					while (data.Count < Format.Columns.Count)
						data.Add("");
				}
				return new TextDataRow(Format.Columns, data.ToArray());
			} else {
				return null;
			}
		}

		/// <summary>
		/// CSVファイルから１行分のデータを解析して列ごとに利く。
		/// </summary>
		/// <returns>要素の文字列型配列。</returns>
		private List<string> ReadRow() {
			Debug.Assert(reader != null);
			var r = new List<string>();
			var sep = Format.LineSeparator.ToCharArray();
			bool inString = false;//括り文字内か.
			bool inEscape = false;//エスケープ文字内か.
			StringBuilder buffer = new StringBuilder();
			int i;
			while ((i = reader.Read()) != -1) {
				char c = Convert.ToChar(i);
				buffer.Append(c);

				// An encloser only arms inEscape, and the next character decides. A second
				// encloser is an escaped quote; anything else flips inString. For "a,b",c the
				// opening quote arms, a enters the string, and the inner comma is kept. The
				// closing quote arms again, and the next comma flips out of the string and ends
				// the field.
				if (inEscape) {
					inEscape = false;
					//括り文字エスケープ、括り文字の場合は文字列内、文字列外のフラグを反転させる.
					if (c != Format.StringEncloser) {
						inString = !inString;
					}
				} else {
					//括り文字入力時、エスケープ文字をONにして、次文字の判別を行う
					if (c == Format.StringEncloser) {
						inEscape = true;
					}
				}

				//括り文字外にいた場合、列区切りか行区切りで文字列登録する
				if (!inString) {
					if (c == Format.ColumnSeparator) {//列区切り
						buffer.Remove(buffer.Length - 1, 1);
						r.Add(FormatData(buffer.ToString()));
						buffer = new StringBuilder();
						continue;
					} else if (buffer.Length >= sep.Length) {//行区切り
						var sepOk = true;
						for (int j = 0; j < sep.Length; j++) {
							if (sep[j] != buffer[buffer.Length - sep.Length + j]) {
								sepOk = false; break;//区切りと末尾が一致するか.
							}
						}
						if (sepOk) {
							buffer.Remove(buffer.Length - sep.Length, sep.Length);
							if (r.Count == 0 && buffer.Length == 0) continue;//空行は読み飛ばす
							break;
						}
					}
				}
			}
			//最後のデータは列区切りしないので、ここで格納する
			if (buffer.Length > 0) r.Add(FormatData(buffer.ToString()));
			// A record that ends right after a column separator gets no empty last field;
			// GetNextRow pads it back. A null result means end of input.
			return r.Count == 0 ? null : r;
		}

		/// <summary>
		/// 列のフォーマットを整形します。
		/// </summary>
		/// <param name="value">整形するデータ</param>
		/// <returns>整形後の文字列</returns>
		private string FormatData(string value) {
			var v = value;
			if (Format.TrimWhiteSpaces) v = v.Trim();

			int cut = 0;
			int last = v.Length - 1;
			//Formatの置換文字は、CSVファイルには絶対に含まれていない或は括られていない
			//初期化されたstring配列は省かれ、末尾に"がついているという想定でカットを行う.
			for (int i = 0; i < v.Length; i++) {
				//区切り文字が出てくる場合は削除して終了
				if (v[i] == Format.StringEncloser) {
					cut = i + 1;
					break;
				} else if (v[i] != ' ' && (v[i] != '\t' || v[i] == Format.StringEncloser)) {
					break;
				}
			}

			for (int i = last; i >= cut; i--) {
				//区切り文字が出てくる場合は削除して終了
				if (v[i] == Format.StringEncloser) {
					last = i - 1;
					break;
				} else if (v[i] != ' ' && (v[i] != '\t' || v[i] == Format.StringEncloser)) {
					break;
				}
			}
			// Example: "x""y" gives cut 1 and last 4, leaving x""y, and the doubled enclosers then
			// collapse to x"y. Both scans stop at any character other than a space or tab.
			v = v.Substring(cut, last - cut + 1);
			//初期化されたstring配列は省かれているはずなので、後はエスケープ文字の置換を行う
			var es = Format.StringEncloser.ToString();
			var esc = es + es;
			return v.Replace(esc, es);
		}
	}
}
