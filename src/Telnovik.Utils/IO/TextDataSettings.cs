/*
 * Base for text file formats: holds the encoding and the header column list, creates readers and
 * writers for a stream, and reports changes through PropertyChanged. Edits to the column
 * collection are forwarded as a "Columns" change, so a subscriber sees both kinds of change on one
 * event.
 */
namespace Telnovik.Utils.IO {
    using System.ComponentModel;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Text;

    /// <summary>
    /// テキストデータのヘッダー仕様
    /// </summary>
    public abstract class TextDataSettings : INotifyPropertyChanged {
        private TextHeaderColumnCollection columns;
        private Encoding encoding;

        public abstract TextDataReader CreateReader(Stream stream);
        public abstract TextDataWriter CreateWriter(Stream stream);

        protected TextDataSettings(Encoding encoding) {
            columns = new TextHeaderColumnCollection();
            columns.Changed += ColumnsChanged;
            this.encoding = encoding;
        }

        /// <summary>
        /// 文字コードを取得または設定します。
        /// </summary>
        public Encoding Encoding {
            get { return encoding; }
            set {
                // Raises the event on every assignment, even when the value is unchanged.
                encoding = value;
                OnSettingChanged("Encoding");
            }
        }

        /// <summary>
        /// ファイル仕様を取得します。
        /// </summary>
        public TextHeaderColumnCollection Columns {
            // There is no setter, so the same collection instance stays subscribed for the
            // lifetime of the settings object.
            get { return columns; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnSettingChanged(string settingName) {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(settingName));
        }

        private void ColumnsChanged(object obj) {
            OnSettingChanged("Columns");
        }
    }
}
