namespace Telnovik.Utils.IO {

	/// <summary>
	/// CSV列書式。
	/// </summary>
	public class CSVColumnFormat : TextHeaderColumn {
		/// <summary>
		/// 文字列括り方法。
		/// </summary>
		public CSVColumnEnclosingMode Enclose { get; set; }

		/// <summary>
		/// 新しい書式情報を初期化。
		/// </summary>
		/// <param name="name">列ヘッダー名。</param>
		public CSVColumnFormat(string name) : base(name) {
			// Auto is only the default; CreatePropertyColumnFormat in ObjectWriteHelper replaces
			// it with Always or None depending on the property type.
			Enclose = CSVColumnEnclosingMode.Auto;
		}
	}
}
