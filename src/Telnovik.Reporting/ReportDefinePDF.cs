/*
 * Fills PDF form templates with values from a model and joins the filled pages into one PDF. Each
 * template's form field names are parsed once into expression-based accessors on the model. A name
 * suffix of '@N' or '/N' makes the field paged. CreatePagers first walks templates 1, 2, … until
 * no paged field has data left, which gives the number of templates needed. GeneratePDF then
 * rewinds the pagers and renders each template in turn: RenderPage stamps and flattens the form
 * and draws pictures. After that, fonts without a subset tag are unembedded and the pages are
 * appended to the output.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Telnovik.Utils;

namespace Telnovik.Reporting
{
	/// <summary>
	/// Subclasses supply a template for each template number and build the model from the
	/// arguments. GetTemplate must return a template for every number CreatePagers reaches, and
	/// that goes one higher each time a paged field still has data left.
	/// </summary>
	public abstract class ReportDefinePDF<TModel, TArgs> : ReportDefine<TArgs>
		where TModel : IPdfReportingContext
		where TArgs : class, new()
	{
		const float PADDING_RATE = 0.4f;
		//--------------------------------------------------------------
		// テンプレートの取得
		//--------------------------------------------------------------
		protected abstract byte[] GetTemplate(int templateNumber);
		public abstract TModel GetModel(DataService service, TArgs args);

		//--------------------------------------------------------------
		// キャッシュ
		//--------------------------------------------------------------
		static Dictionary<string, Tuple<int, List<PdfBinding>>> bindingCache = new Dictionary<string, Tuple<int, List<PdfBinding>>>();
		Dictionary<string, PdfModelProperty> properties = new Dictionary<string, PdfModelProperty>();

		protected ReportDefinePDF(string id)
			: base(id)
		{
		}
		//--------------------------------------------------------------
		// 結果出力
		//--------------------------------------------------------------
		public override byte[] GetResult(DataService service, TArgs args)
		{
			return GeneratePDF(service, args);
		}
		//--------------------------------------------------------------
		// モデルを元にPDFを生成する
		//--------------------------------------------------------------
		public byte[] GeneratePDF(DataService service, TArgs args)
		{
			return GeneratePDF(GetModel(service, args));
		}

		//--------------------------------------------------------------
		// モデルを元にPDFを生成する
		//--------------------------------------------------------------
		public byte[] GeneratePDF(TModel model)
		{
			Dictionary<string, IPdfPager> pagers;
			// totalPages counts template renders, not output pages, since one template can hold
			// several pages.
			int totalPages = CreatePagers(model, out pagers);

			//--- Pagerの初期化
			foreach (var pager in pagers)
			{
				// Counting moved every pager to its end, so rewinding lets rendering take the same
				// slices again from the start.
				if (pager.Value != null)
					pager.Value.Reset();
			}

			// PDFの生成処理
			var document = new Document();
			using (var output = new MemoryStream())
			{
				// PdfSmartCopy appends imported pages to output and stores identical objects, such
				// as repeated font streams, only once.
				var copy = new PdfSmartCopy(document, output);
				document.Open();
				// The deferred Close runs when this block exits, before output.ToArray below, so
				// the finished document is already written into the stream.
				using (var defer = @with.exec(document.Close)) {

				// ページの生成
				model.PageNumber = 1;
				// PageNumber holds the first output page number of the template being rendered and
				// advances by the page count of each rendered template.
				for (int i = 1; i <= totalPages; i++) {

					// フォーム埋め込み
					var rendered = RenderPage(model, i, pagers);

					// フォントの埋め込み解除
					var pageReader = UnembedFont(new PdfReader(rendered));

					// PDFを結合する
					using (var defer2 = @with.exec(pageReader.Close)) {
						var npages = pageReader.NumberOfPages;
						// iText reader page numbers start at 1, hence the pre-increment inside the
						// call.
						for (int j = 0; j < npages; )
							copy.AddPage(copy.GetImportedPage(pageReader, ++j));
						model.PageNumber += npages;
					}
				}

				}
				return output.ToArray();
			}
		}

		//--------------------------------------------------------------
		// フォントの埋め込みを解除する
		//--------------------------------------------------------------
		protected static byte[] UnembedFont(byte[] stream)
		{
			// Strips font files in place, then writes the reader back out through a stamper that
			// is closed at once, which yields the altered PDF bytes.
			var reader = new PdfReader(stream);
			using (var defer = @with.exec(reader.Close)) {
				UnembedFont(reader);
				using (var output = new MemoryStream()) {
					new PdfStamper(reader, output).Close();
					return output.ToArray();
				}
			}
		}
		protected static PdfReader UnembedFont(PdfReader reader)
		{
			// Walks every object number in the cross-reference table; free or missing entries come
			// back null and are skipped.
			for (var i = 0; i < reader.XrefSize; i++)
			{
				var pdfObj = reader.GetPdfObject(i);
				if (pdfObj == null || !pdfObj.IsDictionary()) continue;
				var pdfDict = (PdfDictionary)pdfObj;
				// Objects that hold a FontFile2 dictionary directly are left alone; only font
				// dictionaries that reach the file through their descriptor are changed.
				if (pdfDict.GetAsDict(PdfName.Fontfile2) != null) continue;
				var fontName = pdfDict.GetAsName(PdfName.Basefont);
				if (fontName == null) continue;
				var bs = fontName.GetBytes();
				// A '+' at byte 7 marks a subset-tagged name (slash, six letters, plus sign), so
				// subset fonts keep their embedded data and only fully named fonts lose it.
				if (bs.Length > 8 && bs[7] == '+')
					continue;
				var fontDescriptor = pdfDict.GetAsDict(PdfName.Fontdescriptor);
				if (fontDescriptor == null) continue;
				// Dropping the FontFile2 key leaves the font program stream unreferenced, and
				// RemoveUnusedObjects below removes it from the file.
				fontDescriptor.Remove(PdfName.Fontfile2);
			}

			reader.RemoveUnusedObjects();
			return reader;
		}

		//--------------------------------------------------------------
		// “バインディング情報”を取得
		//--------------------------------------------------------------
		protected List<PdfBinding> GetBindings(byte[] template, out int numOfPages)
		{
			Tuple<int, List<PdfBinding>> tuple;
			// The key is the MD5 of the template bytes, so identical template content is parsed
			// once even under different template numbers. The cache is static per closed generic
			// type, and its bindings keep the ModelProperty objects of the instance that parsed
			// them first.
			if (!bindingCache.TryGetValue(template.CalcMD5(), out tuple)) {
				int np;
				var result = CreateBindings(template, out np);
				bindingCache.Add(template.CalcMD5(), tuple = Tuple.Create(np, result));
			}
			// numOfPages is the template's own page count, later summed into model.TotalPages.
			numOfPages = tuple.Item1;
			return tuple.Item2;
		}

		//--------------------------------------------------------------
		// “バインディング情報”を作成
		//--------------------------------------------------------------
		protected List<PdfBinding> CreateBindings(byte[] template, out int pages)
		{
			var result = new List<PdfBinding>();
			using (var stream = new MemoryStream()) {
				var reader = new PdfReader(template);
				using (var defer = @with.exec(reader.Close)) {
				pages = reader.NumberOfPages;

				// The stamper is opened only to read AcroFields; what it writes into the local
				// stream is thrown away.
				var stamper = new PdfStamper(reader, stream);
				using (var defer2 = @with.exec(stamper.Close)) {
				foreach (var de in stamper.AcroFields.Fields) {
					var item = de.Value as AcroFields.Item;
					// Each field is expected to have exactly one widget, and only widget 0
					// supplies the rectangle and default appearance.
					System.Diagnostics.Debug.Assert(item.Size == 1);

					var dict = item.GetWidget(0);
					// Rect holds lower-left x, lower-left y, upper-right x and upper-right y.
					// FromLTRB takes them in that order, so Width is the field's horizontal
					// extent, which is what text fitting uses.
					var r = dict.GetAsArray(PdfName.Rect);

					var propkeyword = de.Key.ToString();
					var propname = propkeyword;
					int size = 0;
					char sep = '\0';

					// A separator after the first character splits the name. "Memo@8" gives
					// property Memo, page size 8 and '@'; "Rows/10" gives Rows, 10 and '/'. A name
					// without a separator, such as "Rows[0].Name", keeps page size 0. The text
					// after the separator must parse as an integer, or int.Parse throws.
					int i = propkeyword.IndexOfAny(new[] { '@', '/' });
					if (i > 0) {
						propname = propkeyword.Substring(0, i);
						size = int.Parse(propkeyword.Substring(i + 1));
						sep = propkeyword[i];
					}
					result.Add(new PdfBinding()
					{
						FormFieldName = propkeyword,
						PropertyName = propname,
						PageSize = size,
						PagingChar = sep,
						ModelProperty = GetProperty(propname),
						Bounds = RectangleF.FromLTRB(
							r.GetAsNumber(0).FloatValue,
							r.GetAsNumber(1).FloatValue,
							r.GetAsNumber(2).FloatValue,
							r.GetAsNumber(3).FloatValue),
						DefaultAppearance = dict.GetAsString(PdfName.Da).ToUnicodeString()
					});
				}
				}	// Dispose: stamper

				}	// Dispose: reader

				return result;
			}
		}

		//--------------------------------------------------------------
		// 項目を取得
		//--------------------------------------------------------------
		// ※インスタンスで管理するので動的にキャッシュしている
		protected virtual PdfModelProperty GetProperty(string expression)
		{
			PdfModelProperty result;
			// Accessors are cached per instance by exact expression text, so a path repeated
			// across fields or templates is parsed only once.
			if (!properties.TryGetValue(expression, out result))
				properties.Add(expression, result = Eval(expression));
			return result;
		}

		protected virtual PdfModelProperty Eval(string expression)
		{
			// Parsing starts at the model parameter and chains one step per segment. For example,
			// "Rows[2].Name" splits on '.' and ']' into "Rows[2" (an indexer step) and "Name" (a
			// property step).
			PdfModelProperty result = PdfModelProperty.CreateModelParameter<TModel>();
			var path = new StringBuilder();
			foreach (var propatom in expression.Split(new[] { '.', ']' }, System.StringSplitOptions.RemoveEmptyEntries))
			{
				// path collects the segments seen so far, joined by dots, and is used only in
				// error messages.
				path.Append(propatom);
				if (propatom.Contains('['))
					result = EvalIndexedProperty(result, propatom, path, expression);
				else
					result = EvalValueProperty(result, propatom, path, expression);
				path.Append('.');
			}
			return result;
		}

		//--------------------------------------------------------------
		// インデックス付きのプロパティを評価
		//--------------------------------------------------------------
		protected PdfModelProperty EvalIndexedProperty(PdfModelProperty target, string property, StringBuilder path, string fullexpr)
		{
			// "Rows[2" splits into Rows and 2, and Cell["A",1 splits into Cell, "A" and 1. The
			// first piece is the property that gets indexed.
			var items = property.Split(new[] { '[', ']', ',' }).ToList();

			if (!property.StartsWith("[")) {
				// そのプロパティ本体を評価
				target = EvalValueProperty(target, items[0], path, fullexpr);
				items.RemoveAt(0);
			}

			int? offset = null;
			var paramTypes = new List<Type>();
			var args = new List<object>();
			foreach (var value in items)
			{
				int n;
				// Quoted pieces become string arguments with doubled quotes collapsed, and bare
				// integers become int arguments. Anything else is rejected. Because the split also
				// breaks at commas, a quoted argument cannot hold a comma.
				if (value.StartsWith("\"") && value.EndsWith("\"")) {
					args.Add(new String(value.ToCharArray(1, value.Length - 2)).Replace("\"\"", "\""));
					paramTypes.Add(typeof(string));
				}
				else if (int.TryParse(value, out n)) {
					args.Add(n);
					paramTypes.Add(typeof(int));
					// Only the first integer argument becomes the accessor's Index; with no
					// integer it is -1.
					if (!offset.HasValue)
						offset = n;
				}
				else
					throw new NotSupportedException("Not Supported Indexed-Property: " + property);
			}

			//--------------------------------------------
			// オブジェクトの対象やパラメータチェック
			//--------------------------------------------
			foreach (var pi in target.ValueType.GetProperties()) {
				var indexparams = pi.GetIndexParameters();

				// The first public property whose indexer parameter types equal the argument
				// types, in order, is used. For example, (int) matches this[int] and (string, int)
				// matches this[string, int].
				if (paramTypes.SequenceEqual(indexparams.Select(p => p.ParameterType)))
				{
					var pin = PdfModelProperty.Create(target, pi);
					pin.Index = offset ?? -1;
					pin.Expression = Expression.MakeIndex(
						target.Expression, pi,
						args.Select(a => Expression.Constant(a)));
					return pin;
				}
			}
			throw new ArgumentException("Indexer not found: " + path.ToString() + "(Of " + fullexpr + ")");
		}

		//--------------------------------------------------------------
		// プロパティを評価
		//--------------------------------------------------------------
		protected PdfModelProperty EvalValueProperty(PdfModelProperty target, string property, StringBuilder path, string fullexpr)
		{
			// Names are compared through SameId, and the first matching property in GetProperties
			// order wins.
			foreach (var pi in target.ValueType.GetProperties()) {
				if (!pi.Name.SameId(property)) {
					continue;
				}

				if (pi != null) {
					var pm = PdfModelProperty.Create(target, pi);
					pm.Index = -1;
					pm.Expression = Expression.Property(target.Expression, pi);
					return pm;
				}
			}
			throw new ArgumentException("Property not found: " + path.ToString() + "(Of " + fullexpr + ")");
		}

		//--------------------------------------------------------------
		// ページを出力する
		//--------------------------------------------------------------
		protected byte[] RenderPage(TModel model, int page, Dictionary<string, IPdfPager> pagers)
		{
			//--- PDFテンプレート読込
			int templatePages;
			// page here is the template number, matching the numbers CreatePagers walked.
			var template = GetTemplate(page);

			//--- バインディング情報取得
			var bindings = GetBindings(template, out templatePages);

			//--- データ項目ページャー更新
			foreach (var pager in pagers.Values.OfType<ItemsPager>())
			{
				// Only pagers whose field is on this template move. Each binding whose path starts
				// with the pager's property plus '[' gets the pager's offset, and then the offset
				// grows by this template's page size. With Rows/10, the Rows[0].Name fields get 0
				// on the first such template and 10 on the next. These are cached binding objects,
				// so the offsets stay on them.
				var r = bindings.Find(i => i.FormFieldName == pager.FieldName);
				if (r == null) continue;	// このテンプレートには無い項目

				// ページャーのオフセットを更新
				foreach(var b in bindings)
					if (b.PropertyName.StartsWith(r.PropertyName + "["))
						b.ModelProperty.UpdateOffset(pager.Offset);

				// 次のページ用にオフセット更新
				pager.Offset += r.PageSize;
			}

		    //--- フォームフィールドの設定
			var gpages = new Dictionary<int, PdfGraphics>();
			using (var stream = new MemoryStream())
			{
				var reader = new PdfReader(template);
				using (var defer = @with.exec(reader.Close)) {

				var stamper = new PdfStamper(reader, stream);
				stamper.SetFullCompression();
				using (var defer2 = @with.exec(stamper.Close)) {

				foreach (var p in bindings)
				{
					//--- 設定する値を取得
					var value = p.ModelProperty.GetString(model);

					IPdfPager pager;
					// Paged fields are found by property name, the same key CreatePagers used.
					if (pagers.TryGetValue(p.PropertyName, out pager))
					{
						//--- データ項目は値を出力しない
						if (pager is ItemsPager)
						{
							value = "";	// 空文字列で問題ない
						}
						else if (pager is TextPager)
						{
							//--- 出力順をコントロールするため、ここで取得する
							bool requestNext;
							// Taking here, in binding order, advances the shared TextPager, so
							// each field continues where the previous one stopped. The returned
							// lines already fit the field width.
							var seq = pager.Take(p.Bounds.Width, p.Font, p.FontSize, p.PageSize, out requestNext);
							value = string.Join(Environment.NewLine, seq);
						}
						else
						{
							throw new NotImplementedException();
						}
					}

					// Drawings and images are not written as field text. They are recorded per
					// page in a PdfGraphics for a second pass below, and the field is set empty.
					if (typeof(PdfDrawing) == p.ModelProperty.ValueType)
					{
						value = "";
						// GetPage(0) is the page of the field's first widget and keys that page's
						// recorded graphics.
						var fieldPage = stamper.AcroFields.GetFieldItem(p.FormFieldName).GetPage(0);
						gpages.GetOrCreate(fieldPage).Draw((PdfDrawing)p.ModelProperty.GetValue(model), p.Bounds);
					}
					else if (typeof(System.Drawing.Image) == p.ModelProperty.ValueType)
					{
						value = "";
						var fieldPage = stamper.AcroFields.GetFieldItem(p.FormFieldName).GetPage(0);
						gpages.GetOrCreate(fieldPage).DrawImage((System.Drawing.Image)p.ModelProperty.GetValue(model), p.Bounds);
					}
					else
					{
						//--- 枠からはみ出す場合は文字サイズを自動にする
						if (p.Font.GetWidthPointKerned(value, p.FontSize) >= p.Bounds.Width - p.FontSize * PADDING_RATE)
						{
							// When the text reaches the field width less the same padding
							// TextPager uses, a text size of 0 lets iText pick a size that fits.
							// For a field 100 wide at size 10, text of 96 points or more switches
							// to automatic sizing.
							stamper.AcroFields.SetFieldProperty(p.FormFieldName, "textsize", 0f, null);
						}
					}

					//--- 表示するフォントを設定
					stamper.AcroFields.SetFieldProperty(p.FormFieldName, "textfont", p.Font, null);
					// The font is set before the value, so the appearance that SetField generates
					// uses it.
					stamper.AcroFields.SetField(p.FormFieldName, value);

					//--- フォームフィールドフラットニング
					stamper.PartialFormFlattening(p.FormFieldName);
				}
				//--- フォームフィールド処理終了
				stamper.FreeTextFlattening = true;
			    // Flattening takes effect when the deferred stamper Close runs at the end of this
			    // block, turning the filled fields into page content.
			    stamper.FormFlattening = true;
				}	// Dispose: stamper

				//--- 描画がない場合はそのまま返す
				if (gpages.Count == 0) return stream.ToArray();

				//--- グラフィック処理
				// ※何故かここの処理はフォーム系の処理と科学反応を
				//   起こすみたいだからフォームフィールド処理後に
				//   一度クローズして再度グラフィック操作する
				using (var output = new MemoryStream())
				{
				    // The flattened bytes are reopened, so drawing works on a document with no
				    // form left. Each page's recorded graphics are played onto that page's
				    // over-content.
				    var reader2 = new PdfReader(stream.ToArray());
				    using (var defer2 = @with.exec(reader2.Close)) {
					var stamper2 = new PdfStamper(reader2, output);
					using (var defer3 = @with.exec(stamper2.Close)) {
						foreach (var p in gpages)
							p.Value.Play(stamper2.GetOverContent(p.Key));
					}	// Dispose: w/ stamper2
				    // The inner using has already closed stamper2, so output holds the complete
				    // PDF.
				    return output.ToArray();
					}	// Dispose: w/ reader2
				}
				}	// Dispose: w/ reader
			}
		}

		//--------------------------------------------------------------
		// ページャーを設定して、総ページ数を返す
		//--------------------------------------------------------------
		protected int CreatePagers(TModel model, out Dictionary<string, IPdfPager> pagers)
		{
			// Pagers are keyed by property name, so a paged property that appears on several
			// templates shares one pager, and its position carries over from one template to the
			// next.
			pagers = new Dictionary<string, IPdfPager>();
			model.TotalPages = 0;

			// 必要になるページ数を取得する
			int templateNum = 0;
			// Starting true guarantees at least one template, even when no field is paged.
			bool requestNextPage = true;
			while (requestNextPage)
			{
				++templateNum;
				requestNextPage = false;

				int templatePages;
				var template = GetTemplate(templateNum);
				var bindings = GetBindings(template, out templatePages);

				// TotalPages sums the page counts of every template walked, which equals the page
				// count of the final PDF.
				model.TotalPages += templatePages;
				foreach (var p in bindings)
				{
					if (p.PageSize <= 0) continue;

					IPdfPager pager;
					if (!pagers.TryGetValue(p.PropertyName, out pager))
					{
						object value;
						switch (p.PagingChar)
						{
							// '@' pages the value's text line by line, wrapped to the field width;
							// '/' pages the elements of an IList value.
							case '@':
								{
									pager = new TextPager { FieldName = p.FormFieldName };
									value = p.ModelProperty.GetString(model);
								}
								break;

							case '/':
								{
									pager = new ItemsPager { FieldName = p.FormFieldName };
									value = p.ModelProperty.GetValue(model);
								}
								break;

							default:
								throw new NotImplementedException();
						}
						pager.Load(value);
						pagers.Add(p.PropertyName, pager);
					}

					//--- ページ送り必要か？（どれか一つでも残っていれば次のページ）
					bool requestNext;
					// The taken slice is discarded; the call only advances the pager and reports
					// whether data remains. With 25 short lines on a Memo@10 field present on
					// every template, templates 1, 2 and 3 take 10, 10 and 5 lines, and the loop
					// stops at 3.
					pager.Take(p.Bounds.Width, p.Font, p.FontSize, p.PageSize, out requestNext);
					requestNextPage |= requestNext;
				}
			}
			// GeneratePDF renders exactly this many templates.
			return templateNum;
		}


		protected interface IPdfPager
		{
			string FieldName { get; set; }
			void	Load(object value);
			void	Reset();
			int		Offset { get; }
			IEnumerable<object> Take(float borderWidth, BaseFont font, float size, int pageSize, out bool requestNext);
		}
		//--------------------------------------------------------------
		// ページャー
		// 全てのプロパティに対して同じ値を使い回すことで、常に同じページ
		// からの値を得る。だからRenderingPage前に呼ばないとダメ
		//--------------------------------------------------------------
		class TextPager : IPdfPager
		{
			/// <summary>
			/// Text split into lines. row and column mark the next unread character, where column
			/// is the position inside a line that was wrapped part-way.
			/// </summary>
			string[] lines;
			int row = 0;
			int column = 0;
			public TextPager()
			{
			}
			//--------------------------------
			// フォーム項目名
			//--------------------------------
			public string FieldName { get; set; }
			//--------------------------------
			// オフセット
			//--------------------------------
			public int Offset
			{
				// Counts whole input lines, not wrapped output lines.
				get { return row; }	// 行で処理
			}
			//--------------------------------
			// 新しく読み込み
			//--------------------------------
			public void Load(object value)
			{
				// Only CRLF separates lines, so a lone LF stays inside a line and is measured as
				// text.
				lines = value.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
				Reset();
			}
			//--------------------------------
			// ページャーを戻す
			//--------------------------------
			public void Reset()
			{
				row = 0;
				column = 0;
			}
			//--------------------------------
			// 一ページを出力するための項目を取得する
			//--------------------------------
			public IEnumerable<object> Take(float borderWidth, BaseFont font, float size, int pageSize, out bool requestNext)
			{
				// Take stops TakeInternal after pageSize fragments. Since row and column move
				// before each yield, the position is exact when enumeration stops. requestNext
				// stays true while any input line is unfinished.
				var results = TakeInternal(borderWidth, font, size).Take(pageSize).ToList();

				//--- 次も取り出すか
				requestNext = row < lines.Length;
				return results;
			}

			//--------------------------------
			// トレース用のメソッド
			//--------------------------------
			[System.Diagnostics.Conditional("TRACE_TEXTPAGER")]
			static void Trace(string format, params object[] args)
			{
				// Calls to Trace, including their argument expressions, are compiled away unless
				// TRACE_TEXTPAGER is defined.
				System.Diagnostics.Trace.WriteLine(string.Format(format, args));
			}
			//--------------------------------
			// 四捨五入（少数第二位で枝切り）
			//--------------------------------
			static float Round(double width)
			{
				// Both sides of each fit test are rounded to two decimals, so tiny float
				// differences in measured widths do not flip the result.
				return (float)Math.Round(width, 2);
			}
			//--------------------------------
			// 一ページを出力するための項目を取得する
			//--------------------------------
			IEnumerable<object> TakeInternal(float borderWidth, BaseFont font, float size)
			{
				var padding = size * PADDING_RATE;	// 内余白
				// The usable width is the field width minus padding of 0.4 times the font size,
				// e.g. 100 - 10×0.4 = 96 at size 10.
				borderWidth = Round(borderWidth - padding);
				while (row < lines.Length)
				{
					//--- 取り出したい文字列収集
					var fragment = lines[row].Substring(column);
					// An empty line yields an empty entry and still counts toward the page size.
					if (fragment.Length == 0) {
						column = 0;
						++row;
						yield return fragment;
						continue;
					}

					//--- まず丸ごと取れるか？
					var width = Round(font.GetWidthPointKerned(fragment, size));
					if (width <= borderWidth) {
						++row;
						column = 0;
						yield return fragment;
						continue;
					}

					//--- 大体丸める
					var len = (int)Math.Floor(fragment.Length * borderWidth / width);
					bool found = false;
					for (int safety = 0; safety < 10000; safety++)
					{
						var size0 = Round(font.GetWidthPointKerned(fragment.Substring(0, len+0), size));
						var size1 = Round(font.GetWidthPointKerned(fragment.Substring(0, len+1), size));
						Trace("---- [{0,2}] {1}...  size0={2} size1={3} borderWidth={4}", safety, fragment.Substring(0, 7), size0, size1, borderWidth);
						if (size1 < borderWidth) {
							++len;
							Trace(">> fit      : size0={0} size1={1} borderWidth={2}", size0, size1, borderWidth);
						} else if (size0 >= borderWidth) {
							--len;
							Trace(">> overflow : size0={0} size1={1} borderWidth={2}", size0, size1, borderWidth);
						} else {
							Trace(">> result   : size0={0} size1={1} borderWidth={2} len={3}", size0, size1, borderWidth, len);
							found = true;
							len = Math.Max(len, 1);	// 1文字も入らない幅でも1文字は送る
							column += len;
							yield return fragment.Substring(0, len);
							break;
						}
					}
					// If 10000 steps do not settle, it emits a prefix one character shorter than
					// the last tried length and moves column past it.
					if (!found) {
						//--- 上限回数を超えても終わってなかったらデバッグ情報
						Trace("WARNING **** infinite loop???");
						Trace(">> result   : len={0} fragment={1}", len, fragment);
						--len;
						column += len;
						yield return fragment.Substring(0, len);
					}
				}
			}
		}

		//--------------------------------------------------------------
		// ページャー
		// 全てのプロパティは独立してページを持っているので、フォーム項目
		// ごとにページ送りされます。ただ、RenderingPageがステートなので
		// そこで呼ばないとダメ
		//--------------------------------------------------------------
		class ItemsPager : IPdfPager
		{
			/// <summary>
			/// The loaded value cast to IList. Offset is the index of the next element, moved both
			/// by Take and directly by RenderPage.
			/// </summary>
			IList items;
			//--------------------------------
			// 空っぽのコンストラクタ
			//--------------------------------
			public ItemsPager()
			{
			}
			//--------------------------------
			// フォーム項目名
			//--------------------------------
			public string FieldName { get; set; }
			//--------------------------------
			// オフセット
			//--------------------------------
			public int Offset { get; set; }
			//--------------------------------
			// 新しく読み込み
			//--------------------------------
			public void Load(object value)
			{
				items = value as IList;
				Reset();
			}
			//--------------------------------
			// ページャーを戻す
			//--------------------------------
			public void Reset()
			{
				this.Offset = 0;	// 先頭から
			}
			//--------------------------------
			// 一ページを出力するための項目を取得する
			//--------------------------------
			public IEnumerable<object> Take(float borderWidth, BaseFont font, float size, int pageSize, out bool requestNext)
			{
				// Returns up to pageSize elements starting at Offset and leaves Offset after them;
				// requestNext tells whether any elements remain.
				var results = TakeInternal().Take(pageSize).ToList();

				//--- 次も取り出すか
				requestNext = Offset < items.Count;
				return results;
			}
			IEnumerable<object> TakeInternal()
			{
				while (Offset < items.Count)
				{
					yield return items[Offset++];
				}
			}
		}

		protected struct with : IDisposable
		{
			/// <summary>
			/// Wraps a cleanup action so that a using block runs it when the block exits, including
			/// on an exception.
			/// </summary>
			public static with exec(Action dispose)
			{
				return new with() { Disposing = dispose };
			}

			public static with exec<T>(T obj, Action<T> dispose)
			{
				// Captures obj in the closure so the action receives it at dispose time.
				return exec(() => dispose(obj));
			}

			public Action	Disposing;
			public void		Dispose()
			{
				// The action runs at most once; later Dispose calls on the same value do nothing.
				if (Disposing != null) {
					Disposing();
					Disposing = null;
				}
				GC.SuppressFinalize(this);
			}
		}
	}
}
