/*
 * Base writer for text data, where subclasses supply the output of fields, field separators and
 * line separators. The first Write opens the writer, each Write adds one field and advances the
 * column position, WriteLine ends a record and resets that position, and Close writes trailing
 * text and closes the stream. The writer subscribes to its settings' PropertyChanged so that, in
 * debug builds, changing the format after opening triggers an assertion.
 */
namespace Telnovik.Utils.IO {
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// テキストデータの書き込み
    /// </summary>
    public abstract class TextDataWriter : IDisposable {
        private TextDataSettings setting;
        /// <summary>
        /// Zero-based position of the next field within the current line.
        /// </summary>
        private int columnIndex;

        protected abstract void WriteColumn(int index, string field);
        protected abstract void WriteColumnSeparator();
        protected abstract void WriteLineSeparator();

        protected TextDataWriter(Stream baseStream, TextDataSettings format) {
            Debug.Assert(baseStream != null);
            Debug.Assert(format != null);

            BaseStream = baseStream;
            Setting = format;
        }

        /// <summary>
        /// 書き込みを開始します。
        /// </summary>
        public virtual void Open() {
            Debug.Assert(BaseStream != null, "閉じられているライターを開こうとしています。");

            IsOpened = true;
            columnIndex = 0;
            WriteLeadingText();
        }

        /// <summary>
        /// 書き込みを終了し、ストリームを閉じます。
        /// </summary>
        public virtual void Close() {
            if(IsOpened) {
                WriteTrailingText();
                IsOpened = false;
            }
            // Unsubscribes, so the settings no longer hold a reference to this writer.
            setting.PropertyChanged -= PropertyChanged;

            if(BaseStream != null) {
                // Closing the writer also closes the stream, and the null marks the writer as
                // closed for Open's check.
                BaseStream.Close();
                BaseStream = null;
            }
        }

        void IDisposable.Dispose() {
            Close();
        }

        public virtual void Flush() {
            BaseStream.Flush();
        }

        /// <summary>
        /// 書き込み先のストリームを取得します。
        /// </summary>
        public Stream BaseStream { get; private set; }

        /// <summary>
        /// ファイル形式を取得または設定します。
        /// </summary>
        public TextDataSettings Setting {
            get { return setting; }
            set {
                CheckSettingChange();
                if(setting != null) setting.PropertyChanged -= PropertyChanged;
                setting = value;
                // The value must not be null, since the event subscription dereferences it.
                setting.PropertyChanged += PropertyChanged;
            }
        }

        protected virtual void PropertyChanged(object sender, PropertyChangedEventArgs settingName) {
            CheckSettingChange();
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from builds
        /// without DEBUG, so the check costs nothing in release.
        /// </summary>
        [Conditional("DEBUG")]
        private void CheckSettingChange() {
            Debug.Assert(!IsOpened, "ファイルを開いた以降に、ファイル形式を変更しています。");
        }

        protected bool IsOpened { get; private set; }

        protected virtual void WriteLeadingText() {
            Debug.Assert(IsOpened);
        }

        public virtual void WriteTrailingText() {
            Debug.Assert(IsOpened);
            IsOpened = false;
        }

        private void WriteColumnInternal(int index, string field) {
            if(!IsOpened) {
                Open();
            }

            // The separator goes before every field except the first, so three fields yield a,b,c
            // with no trailing separator.
            if(columnIndex != 0) WriteColumnSeparator();
            WriteColumn(index, field);
        }

        /// <summary>
        /// 値を文字列に変換します。
        /// </summary>
        protected virtual string FormatField(int index, object data) {
            if(data == null) {
                return "";
            } else {
                var formattable = data as IFormattable;
                // Formattable values use their default format and the current culture, so 1.5
                // comes out as "1,5" under a culture with a decimal comma.
                return formattable != null ? formattable.ToString(null, null) : Convert.ToString(data);
            }
        }

        protected THeaderType GetColumn<THeaderType>(int index) where THeaderType : TextHeaderColumn {
            // Returns null for an out-of-range index or for a header column of another type.
            if(0 > index || index >= Setting.Columns.Count)
                return default(THeaderType);
            else return Setting.Columns[index] as THeaderType;
        }

        public TextDataWriter Write(object data) {
            WriteColumnInternal(columnIndex, FormatField(columnIndex, data));
            columnIndex++;
            return this;
        }

        public TextDataWriter Write(string format, params object[] args) {
            Debug.Assert(format != null);
            // Formats with String.Format directly, bypassing FormatField, so null arguments become
            // empty text through String.Format itself.
            WriteColumnInternal(columnIndex, String.Format(format, args));
            columnIndex++;
            return this;
        }

        public void WriteLine() {
            // Each line must contain exactly one field per header column; this is checked only in
            // debug builds.
            Debug.Assert(columnIndex == Setting.Columns.Count);
            WriteLineSeparator();
            columnIndex = 0;
        }
    }
}
