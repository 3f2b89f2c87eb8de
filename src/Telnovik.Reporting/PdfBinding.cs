/*
 * Describes one PDF form field bound to a model property, and derives the font and size to fill it
 * with from the field's default appearance string. The four shared fonts are loaded once from
 * Windows font collections with Identity-H encoding. Font maps the face name in DefaultAppearance
 * to one of them, while FontSize re-reads the size on every access.
 */
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Telnovik.Utils;
using System.Drawing;

namespace Telnovik.Reporting
{
    public class PdfBinding : INamedItem {
        public static BaseFont MsMincho = CreateFont(@"c:\windows\fonts\msmincho.ttc,0");
        public static BaseFont MsPMincho = CreateFont(@"c:\windows\fonts\msmincho.ttc,1");
        public static BaseFont MsGothic = CreateFont(@"c:\windows\fonts\msgothic.ttc,0");
        public static BaseFont MsPGothic = CreateFont(@"c:\windows\fonts\msgothic.ttc,2");

        /// <summary>
        /// Matches the start of a default appearance string: "/MSGothic 10.5 Tf" gives FontFace
        /// MSGothic and FontSize 10.5. A size that is not followed by a space does not match.
        /// </summary>
        static readonly Regex DefaultAppearancePattern = new Regex(@"^/(?<FontFace>[^ ]+) (?<FontSize>\d+(\.\d+)?) ", RegexOptions.Compiled);
        
        public string FormFieldName { get; set; }
        public string PropertyName { get; set; }

        public int PageSize { get; set; }
        public char PagingChar { get; set; }

        public PdfModelProperty ModelProperty { get; set; }
        public RectangleF Bounds { get; set; }

        BaseFont _font;
        public BaseFont Font {
            get {
                // Resolved once and cached, so changing DefaultAppearance after the first read
                // does not change Font.
                if (_font == null) {
                    var m = DefaultAppearancePattern.Match(DefaultAppearance);
                    if (m.Success) {
                        var v = m.Groups ["FontFace"].Value;
                        switch (v) {
                        case "MSMincho":
                            _font = MsMincho;
                            break;
                        case "MSPMincho":
                            _font = MsPMincho;
                            break;
                        case "MSGothic":
                            _font = MsGothic;
                            break;
                        case "MSPGothic":
                            _font = MsPGothic;
                            break;
                        // Unknown faces and unparseable strings both fall back to MsPMincho rather
                        // than failing.
                        default:
                            System.Diagnostics.Debug.WriteLine("DefaultAppearance から未知のフォントを検出: {0}", v);
                            _font = MsPMincho;
                            break;
                        }
                    } else {
                        System.Diagnostics.Debug.WriteLine("DefaultAppearance からフォント情報の検出失敗: {0}", DefaultAppearance);
                        _font = MsPMincho;
                    }
                }
                return _font;
            }
        }
        
        public float FontSize {
            get {
                var m = DefaultAppearancePattern.Match(DefaultAppearance);
                if (m.Success)
                    return float.Parse(m.Groups["FontSize"].Value);
                // Zero signals that no size could be read from DefaultAppearance.
                return 0;
            }
        }

        public string DefaultAppearance { get; set; }

        static BaseFont CreateFont(string fontfile) {
            return BaseFont.CreateFont(fontfile, BaseFont.IDENTITY_H, false);
        }

        /// <summary>
        /// Exposes the bound property name as this item's name.
        /// </summary>
        string INamedItem.Name {
            get { return PropertyName; }
        }

        public override string ToString() {
            return string.Format("{0}, Bounds={1},{2}-{3}x{4} DA={5}",
                FormFieldName, Bounds.Left, Bounds.Top, Bounds.Width, Bounds.Height, DefaultAppearance);
        }
    }
}
