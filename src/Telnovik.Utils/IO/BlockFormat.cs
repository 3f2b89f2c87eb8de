/*
 * Settings for fixed-width text data: line layout properties plus a list of columns, each with a
 * length, padding character and alignment. Every property setter reports its change through
 * OnSettingChanged, and columns are added through the AddColumn overloads. CreateReader and
 * CreateWriter hand these settings to a BlockReader or BlockWriter for a stream. BlockColumnFormat
 * is the per-column entry kept in Columns.
 */
using System;
using System.Text;

namespace Telnovik.Utils.IO {
    public class BlockFormat : TextDataSettings {
        private bool firstRowIsHeader;
        private char linePaddingChar;
        private string lineSeparator;
        private int lineLength;

        public bool FirstRowIsHeader {
            get { return firstRowIsHeader; }
            set { firstRowIsHeader = value; OnSettingChanged("FirstRowIsHeader"); }
        }

        public char LinePaddingChar {
            get { return linePaddingChar; }
            set { linePaddingChar = value; OnSettingChanged("LinePaddingChar"); }
        }

        public string LineSeparator {
            get { return lineSeparator; }
            set { lineSeparator = value; OnSettingChanged("LineSeparator"); }
        }

        public int LineLength {
            get { return lineLength; }
            set { lineLength = value; OnSettingChanged("LineLength"); }
        }

        public BlockFormat(Encoding encoding)
            : base(encoding) {
            this.firstRowIsHeader = true;
            // Only LineLength is set through its property here, so it is the one default that
            // triggers OnSettingChanged during construction.
            this.LineLength = 0;
            this.linePaddingChar = ' ';
            this.lineSeparator = Environment.NewLine;
        }

        /// <summary>
        /// Without an encoding, code page 932 is used.
        /// </summary>
        public BlockFormat()
            : this(Encoding.GetEncoding(932)) {
        }

        public void AddColumn(String name, String type, int length) {
            var noPad = false;
            var padZero = false;
            char padChar;
            HorizontalAlignment align;

            // type selects a preset. "N" pads with the full-width space U+3000 and "X" with an
            // ASCII space, both left aligned with EmptyToNull set. "9" pads with '0', right
            // aligned, with EmptyToPadding set.
            switch (type) {
            case "N": padChar = '\u3000'; align = HorizontalAlignment.Left; noPad = true; break;
            case "X": padChar = ' '; align = HorizontalAlignment.Left; noPad = true; break;
            case "9": padChar = '0'; align = HorizontalAlignment.Right; padZero = true; break;
            // Any other type stops in the debugger in debug builds and throws
            // NotSupportedException in every build.
            default:
                System.Diagnostics.Debug.Fail("N, X, 9 以外の様式をサポートしていません。");
                throw new NotSupportedException();
            }
            this.Columns.Add(new BlockColumnFormat(name, length, padChar, align) {
                EmptyToNull = noPad,
                EmptyToPadding = padZero
            });
        }

        public void AddColumn(String name, int length, char paddingChar, HorizontalAlignment align) {
            Columns.Add(new BlockColumnFormat(name, length, paddingChar, align));
        }

        public void AddColumn(String name, int length, char paddingChar) {
            Columns.Add(new BlockColumnFormat(name, length, paddingChar));
        }

        public void AddColumn(String name, int length) {
            Columns.Add(new BlockColumnFormat(name, length));
        }

        public void RemoveAtColumn(int index) {
            Columns.RemoveAt(index);
        }
        public void ClearColumn() {
            Columns.Clear();
        }

        public int GetTotalDataLength() {
            var length = 0;
            // The foreach casts each entry to BlockColumnFormat, so any other kind of column in
            // Columns makes this throw InvalidCastException.
            foreach (BlockColumnFormat column in this.Columns) length += column.Length;
            return length;
        }

        public override TextDataReader CreateReader(System.IO.Stream stream) {
            return new BlockReader(stream, this);
        }

        public override TextDataWriter CreateWriter(System.IO.Stream stream) {
            return new BlockWriter(stream, this);
        }
    }

    /// <summary>
    /// One fixed-width column. Length, PaddingChar and Alignment are set only by the constructors.
    /// </summary>
    class BlockColumnFormat : TextHeaderColumn {
        const char DefaultPaddingChar = ' ';
        const HorizontalAlignment DefaultAlignment = HorizontalAlignment.Left;
        public int Length { get; private set; }
        public char PaddingChar { get; private set; }
        public HorizontalAlignment Alignment { get; private set; }
        public bool EmptyToPadding { get; set; }

        public BlockColumnFormat(String name, int length, char paddingChar, HorizontalAlignment align)
            : base(name) {
            // These checks run only in debug builds, so release builds accept a zero or negative
            // length and an undefined alignment.
            System.Diagnostics.Debug.Assert((length > 0));
            System.Diagnostics.Debug.Assert(Enum.IsDefined(typeof(HorizontalAlignment), align));
            Length = length;
            PaddingChar = paddingChar;
            Alignment = align;
        }

        public BlockColumnFormat(String name, int length, char paddingChar)
            : this(name, length, paddingChar, DefaultAlignment) {
        }

        public BlockColumnFormat(String name, int length)
            : this(name, length, DefaultPaddingChar, DefaultAlignment) { }


        public override string Format(string text) {
            // With EmptyToPadding set, a null or empty value becomes a single padding character,
            // so a "9" column writes "0". Every other value goes to the base formatting.
            if (String.IsNullOrEmpty(text) && this.EmptyToPadding) return this.PaddingChar.ToString();
            return base.Format(text);
        }
    }
}
