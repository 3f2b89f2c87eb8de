namespace Telnovik.Utils.IO {
	using System;

	/// <summary>
	/// レイアウトされた列情報からひとつ分のデータを参照するためのデータ列。
	/// </summary>
	public class TextDataColumn {
		/// <summary>
		/// テキストのレイアウトヘッダー。
		/// </summary>
		public TextHeaderColumn Header { get; private set; }
		/// <summary>
		/// 列名。
		/// </summary>
		public string Name { get { return Header.Name; } }
		/// <summary>
		/// 列位置の値。
		/// </summary>
		public int Index { get; private set; }
		/// <summary>
		/// 列データの取得値。
		/// </summary>
		public string Value { get; private set; }

		/// <summary>
		/// 列データを初期化。
		/// </summary>
		/// <param name="index">列データの位置。</param>
		/// <param name="header">レイアウトヘッダー。</param>
		/// <param name="value">列データの文字列表現。</param>
		public TextDataColumn(int index, TextHeaderColumn header, string value) {
			Header = header;
			Index = index;
			// Value stores header.Format(value), not the raw text. A null header throws here.
			Value = header.Format(value);
		}
	}
}
