/*
 * Holds CSV layout settings and creates the matching CsvReader and CsvWriter. Each property setter
 * stores its value and then calls OnSettingChanged with the property name, including the
 * assignments made by the constructor. The two constants are composite format strings that
 * ObjectWriteHelper passes to string.Format for date and date-time values.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.Text;
	using Telnovik.Utils;

	/// <summary>
	/// CSVファイルの形式情報を保持。
	/// </summary>
	public class CsvFormat : TextDataSettings {
		/// <summary>
		/// 日付時の書式フォーマット定義
		/// </summary>
		public const string CSVDateFormat = "{0:yyyy/MM/dd}";
		/// <summary>
		/// 日時データの書式フォーマット定義
		/// </summary>
		public const string CSVDateTimeFormat = "{0:yyyy/MM/dd HH:mm:ss}";

		string lineSeparator;
		char columnSeparator;
		char stringEncloser;
		bool trimWhiteSpaces;
		bool firstRowIsHeader;
		char[] mustEnclosingChars;

		/// <summary>
		/// 行区切り文字指定。
		/// </summary>
		public string LineSeparator {
			get { return lineSeparator; }
			set { lineSeparator = value; OnSettingChanged("LineSeparator"); }
		}

		/// <summary>
		/// 列区切り文字指定。
		/// </summary>
		public char ColumnSeparator {
			get { return columnSeparator; }
			set { columnSeparator = value; OnSettingChanged("ColumnSeparator"); }
		}

		/// <summary>
		/// 列内文字列括り文字指定。
		/// </summary>
		public char StringEncloser {
			get { return stringEncloser; }
			set { stringEncloser = value; OnSettingChanged("StringEncloser"); }
		}

		/// <summary>
		/// 列内文字列の前後の空白文字トリム。
		/// </summary>
		public bool TrimWhiteSpaces {
			get { return trimWhiteSpaces; }
			set { trimWhiteSpaces = value; OnSettingChanged("TrimWhiteSpaces"); }
		}

		/// <summary>
		/// 先頭行を列名に使うか。
		/// </summary>
		public bool FirstRowIsHeader {
			get { return firstRowIsHeader; }
			set { firstRowIsHeader = value; OnSettingChanged("FirstRowIsHeader"); }
		}

		/// <summary>
		/// 括り文字が必要となる文字群。
		/// </summary>
		public char[] MustEnclosingChars {
			get { return mustEnclosingChars; }
			// A null assignment is stored as an empty array, so consumers such as CsvWriter.Open
			// can enumerate it without a null check.
			set { mustEnclosingChars = value ?? new char[0]; OnSettingChanged("MustEnclosingChars"); }
		}

		/// <summary>
		/// CSVファイル解析。
		/// </summary>
		/// <param name="encoding">ファイル文字コード。</param>
		public CsvFormat(Encoding encoding) : base(encoding) {
			// Defaults are the platform newline, a comma, a double quote as encloser, a space as
			// the only character forcing enclosure, trimming on, and a header row expected. The
			// parameterless constructor passes UTF-8.
			LineSeparator = System.Environment.NewLine;
			ColumnSeparator = ',';
			StringEncloser = '\"';
			MustEnclosingChars = new char[] { ' ' };
			TrimWhiteSpaces = true;
			FirstRowIsHeader = true;
		}

		/// <summary>
		/// CSVファイル解析。
		/// </summary>
		public CsvFormat()
			: this(Encoding.UTF8) { }

		/// <summary>
		/// CSV形式ファイルのデータリーダを作成します。
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public override TextDataReader CreateReader(System.IO.Stream stream) {
			// The reader gets this instance itself, so a header row read in CsvReader.Open
			// replaces this format's Columns.
			return new CsvReader(stream, this);
		}

		/// <summary>
		/// CSV形式ファイルのデータライタを作成します。
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public override TextDataWriter CreateWriter(System.IO.Stream stream) {
			return new CsvWriter(stream, this);
		}
	}
}
