/*
 * Reads fixed-length records. Each record is exactly Format.LineLength bytes, sliced into columns
 * by each BlockColumnFormat's byte length and stripped of padding. Open validates the format and,
 * when the first row is a header, reads that record into Headers. GetNextRow then turns each later
 * record into a TextDataRow over the configured columns.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.Diagnostics;
	using System.Collections.Generic;

	/// <summary>
	/// 固定長テキスト読込みデータインターフェース。
	/// </summary>
	public class BlockReader : TextDataReader {
		/// <summary>
		/// ブロック形式情報。
		/// </summary>
		public BlockFormat Format {
			get { return Setting as BlockFormat; } 
		}

		/// <summary>
		/// ヘッダー情報
		/// </summary>
		public List<TextHeaderColumn> Headers { get; private set; }
		
		/// <summary>
		/// ブロック読込みを初期化。
		/// </summary>
		/// <param name="baseStream">ブロック情報読込み元基底ストリーム。</param>
		/// <param name="format">ブロック書式情報。</param>
		public BlockReader(System.IO.Stream baseStream, BlockFormat format)
			: base(baseStream, format) { }
		
		/// <summary>
		/// ブロック読込みを開く。
		/// </summary>
		public override void Open() {
			base.Open();
			// Throws with one message for every case: the line length is below 1, there are no
			// columns, or the columns together need more bytes than a line holds.
			if (!(
				Format.LineLength >= 1 && 
				Format.Columns.Count >= 1) ||
				Format.LineLength < Format.GetTotalDataLength()) {
				throw new ArgumentException("no columns defined.");
			}

			if (Format.FirstRowIsHeader) {
				string[] row = ReadRow();
				Debug.Assert(row.Length == Format.Columns.Count);
				Headers = new List<TextHeaderColumn>();
				for (int i = 0; i < Format.Columns.Count; i++) {
					// 読み込んだ列データをヘッダとして保持
					var header = new BlockColumnFormat(row[i], 0);
					Headers.Add(header);
				}
			} else {
				Headers = null;
			}
		}

		/// <summary>
		/// 次行のブロック情報を取得。
		/// </summary>
		/// <returns>次行データ。</returns>
		protected override TextDataRow GetNextRow() {
			Debug.Assert(IsOpened);
			if (!IsOpened) return null;
			var data = ReadRow();
			return data != null ? new TextDataRow(Setting.Columns, data) : null;
		}

		/// <summary>
		/// ブロックファイルから１行分のデータを解析して列ごとに利く。
		/// </summary>
		/// <returns>１行分の列の値。EOFの場合にはnull返却。</returns>
		private string[] ReadRow() {
			Debug.Assert(BaseStream != null);
			if (BaseStream == null) return null;
			Debug.Assert(Format.LineLength > 0);
			Debug.Assert(Format.Columns.Count > 0);
			Debug.Assert(Format.LineLength >= Format.GetTotalDataLength());
			var line = new byte[Format.LineLength];
			var fields = new string[Format.Columns.Count];

			// A read that returns fewer bytes than a line is taken as end of data, so a trailing
			// partial record gives null. Bytes past the last column, such as line padding and the
			// separator, are never decoded.
			if (BaseStream.Read(line, 0, Format.LineLength) != Format.LineLength) {
				return null;
			} else {
				int pos = 0;
				for (int i = 0; i < fields.Length; i++) {
					var fmt = Format.Columns[i] as BlockColumnFormat;
					// 列の値
					fields[i] = new string(Format.Encoding.GetChars(line, pos, fmt.Length));
					// パディング除去
					fields[i] = fmt.Alignment != HorizontalAlignment.Left ? fields[i].TrimStart(fmt.PaddingChar) : fields[i].TrimEnd(fmt.PaddingChar);
					pos += fmt.Length;
				}
				return fields;
			}
		}
	}
}
