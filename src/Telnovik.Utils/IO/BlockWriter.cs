/*
 * Writes fixed-length records. Each value is encoded and padded or cut to exactly its column's
 * byte length, with nothing written between columns. WriteLineSeparator fills the rest of
 * LineLength with the line padding character and then writes the separator. writeLength counts the
 * bytes of the current record: Open resets it, each column adds its length, and WriteLineSeparator
 * clears it.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.Diagnostics;

	/// <summary>
	/// ブロック形式ファイル(固定長)生成。
	/// </summary>
	public class BlockWriter : TextDataWriter {

		/// <summary>
		/// ブロック形式の設定情報。
		/// </summary>
		public BlockFormat Format {
			get { return Setting as BlockFormat; }
		}

		/// <summary>
		/// ブロックファイル作成を初期化。
		/// </summary>
		/// <param name="baseStream">ブロックデータ出力先基底ストリーム。</param>
		/// <param name="format">ブロック書式情報。</param>
		public BlockWriter(System.IO.Stream baseStream, BlockFormat format)
			: base(baseStream, format) { }

		private int writeLength;

		/// <summary>
		/// ブロック生成を開く。
		/// </summary>
		public override void Open() {
			if (!(
				Format.LineLength >= 1 &&
				Format.Columns.Count >= 1) ||
				Format.LineLength < Format.GetTotalDataLength()) {
				throw new ArgumentException("no header defined.");
			}
			writeLength = 0;
			base.Open();
		}

		/// <summary>
		/// ブロック出力の開始時に実行されるコールバック。
		/// </summary>
		protected override void WriteLeadingText() {
			base.WriteLeadingText();

			Debug.Assert(BaseStream != null);
			Debug.Assert(writeLength == 0);
			if (Format.FirstRowIsHeader) {
				foreach (BlockColumnFormat c in Format.Columns) {
					// The header cell uses a new column format built from the name and length, so
					// its alignment and padding come from that constructor rather than from the
					// column itself.
					BaseStream.Write(FormatData(c.Name, new BlockColumnFormat(c.Name, c.Length)), 0, c.Length);
					writeLength += c.Length;
				}
				WriteLineSeparator();
			}
		}

		/// <summary>
		/// 列データを書き込む。
		/// </summary>
		/// <param name="index">列インデックス。</param>
		/// <param name="field">列値。</param>
		protected override void WriteColumn(int index, string field) {
			var fmt = GetColumn<BlockColumnFormat>(index);
			byte[] data = FormatData(field, fmt);
			BaseStream.Write(data, 0, data.Length);
			writeLength += fmt.Length;
		}
		
		/// <summary>
		/// 行区切り出力を行う。
		/// </summary>
		protected override void WriteLineSeparator() {
			Debug.Assert(BaseStream != null);
			Debug.Assert(writeLength <= Format.LineLength);
			// Example: LineLength 12, columns totalling 8 bytes and separator \r\n in a 1-byte
			// encoding leave 4 bytes, so two pad bytes are written and then the 2-byte separator.
			int length = Format.LineLength - writeLength;
			var pad = Format.Encoding.GetBytes(Format.LinePaddingChar.ToString());
			var sep = Format.Encoding.GetBytes(Format.LineSeparator);
			if (sep.Length > length)
				throw new FormatException("line buffer overflow.");
			while (length > sep.Length) {
				BaseStream.Write(pad, 0, pad.Length);
				length -= pad.Length;
			}
			// Padding is written in whole characters. With 5 bytes left, a 2-byte separator and a
			// 2-byte pad, two pads are written, length ends at 1, and this throws.
			if (sep.Length != length)
				throw new FormatException("line buffer underflow.");
			BaseStream.Write(sep, 0, sep.Length);
			writeLength = 0;
		}

		/// <summary>
		/// 列区切り出力を行う。
		/// </summary>
		protected override void WriteColumnSeparator() {
			// Note:ブロック形式では列区切りが無い。
		}

		/// <summary>
		/// 列値を列書式に従って固定長化する。
		/// </summary>
		/// <param name="value">変換前文字列</param>
		/// <param name="fmt">書式情報</param>
		/// <returns>固定長化文字列。</returns>
		private byte[] FormatData(string value, BlockColumnFormat fmt) {
			int length = Format.Encoding.GetByteCount(value);
			if (length < fmt.Length) {
				int padLength = Format.Encoding.GetByteCount(fmt.PaddingChar.ToString());
				if (padLength == 0 ||
					(fmt.Length - length) % padLength != 0)
					throw new FormatException("padding char not defined.");
				// padCount counts characters, not bytes. The value "42" in a 5-byte column with
				// the 1-byte pad '0' gives 2 + 3 = 5, right alignment makes 00042, and the
				// recursive call returns its bytes through the equal-length branch.
				int padCount = value.Length + (fmt.Length - length) / padLength;
				return FormatData(
					fmt.Alignment == HorizontalAlignment.Left ? value.PadRight(padCount, fmt.PaddingChar) : value.PadLeft(padCount, fmt.PaddingChar),
					fmt);
			} else if (fmt.Length < length) {
				// Each recursion drops one character, from the end for Left alignment and from the
				// start otherwise, until the byte count fits. If dropping a multibyte character
				// undershoots, the padding branch fills the gap.
				return FormatData(
					fmt.Alignment == HorizontalAlignment.Left ? value.Substring(0, value.Length - 1) : value.Substring(1),
					fmt);
			} else
				return Format.Encoding.GetBytes(value);
		}
	}
}
