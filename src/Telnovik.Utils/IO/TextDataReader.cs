namespace Telnovik.Utils.IO {
	using System;
	using System.IO;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;

	/// <summary>
	/// 構成の設定されたストリームから、フィールド単位で取得できるオブジェクト。
	/// </summary>
	public abstract class TextDataReader : IDisposable, IEnumerable<TextDataRow> {
		/// <summary>
		/// 次行の情報を取得。
		/// </summary>
		/// <returns>次行データ。</returns>
		abstract protected TextDataRow GetNextRow();

		TextDataSettings setting;

		/// <summary>
		/// 構成の設定されたストリームのリーダを初期化。
		/// </summary>
		/// <param name="baseStream">解析元基底ストリーム。</param>
		/// <param name="format">解析する構成情報。</param>
		protected TextDataReader(Stream baseStream, TextDataSettings format) {
			Debug.Assert(baseStream != null);
			Debug.Assert(format != null);
			BaseStream = baseStream;
			Setting = format;
		}

		/// <summary>
		/// リーダを開く。
		/// </summary>
		public virtual void Open() {
			Debug.Assert(BaseStream != null, "閉じられているリーダー開こうとしています。");
			IsOpened = true;
		}

		/// <summary>
		/// リーダを閉じる。
		/// </summary>
		public virtual void Close() {
			IsOpened = false;
			// After Close, BaseStream is null, so the reader cannot be opened again.
			setting.PropertyChanged -= PropertyChanged;
			if (BaseStream != null) {
				BaseStream.Close();
				BaseStream = null;
			}
		}

		void IDisposable.Dispose() {
			Close();
		}

		/// <summary>
		/// リーダーが基底とするストリーム。
		/// </summary>
		public Stream BaseStream { get; private set; }
		/// <summary>
		/// リーダーが持つ設定情報。
		/// </summary>
		public TextDataSettings Setting {
			get { return setting; }
			set {
				// The format must not change while open; this is checked only in DEBUG builds.
				// value must be non-null because the handler is attached unconditionally.
				CheckSettingChange();
				if (setting != null) setting.PropertyChanged -= PropertyChanged;
				setting = value;
				setting.PropertyChanged += new PropertyChangedEventHandler(PropertyChanged);
			}
		}
		/// <summary>
		/// ファイル構成情報の構成が変更されているかチェックが必要な時に送信される。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="settingName"></param>
		virtual protected void PropertyChanged(object sender, PropertyChangedEventArgs settingName) {
			// Any setting change after Open asserts in DEBUG builds and does nothing in release
			// builds.
			CheckSettingChange();
		}

		/// <summary>
		/// ファイル構成情報の構成が変更されているかチェックが必要な時に送信される。
		/// </summary>
		[Conditional("DEBUG")]
		private void CheckSettingChange() {
			Debug.Assert(!IsOpened, "ファイルを開いた以降に、ファイル形式を変更しています。");
		}

		/// <summary>
		/// リーダーが現在開いているか。
		/// </summary>
		protected bool IsOpened { get; private set; }

		/// <summary>
		/// 現在行の列値群を参照するインターフェース。
		/// </summary>
		/// <returns>列値群を操作するTextDataRow。</returns>
		public TextDataRow GetLine() {
			// Opens lazily on first use.
			if (!IsOpened) Open();
			return GetNextRow();
		}

		/// <summary>
		/// リーダーが持つ行の列値群を参照するインターフェース一覧。
		/// </summary>
		/// <returns>TextDataRowの列挙。</returns>
		public IEnumerable<TextDataRow> GetLines() {
			// Returns this reader itself. The stream is never rewound, so each row is yielded once
			// across all enumerations.
			return this;
		}

		/// <summary>
		/// 列値群一覧をforeachで参照する場合に呼ばれる処理。
		/// </summary>
		/// <returns>列値群を含むTextDataRow列挙。</returns>
		public IEnumerator<TextDataRow> GetEnumerator() {
			//明示的に開いてないときはここで開く
			if (!IsOpened) Open();

			// The iterator body runs on the first MoveNext, so Open happens at first iteration,
			// not at GetEnumerator.
			TextDataRow row = GetNextRow();
			while (row != null) {
				yield return row;
				row = GetNextRow();
			}
		}

		/// <summary>
		/// 列を列挙する。
		/// </summary>
		/// <returns>列データ列挙子。</returns>
		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
