/*
 * Exercises the Telnovik.Reporting engine: text reports whose formatter is picked by file
 * extension, and PDF reports that fill template form fields named by property paths. PDF reports
 * add pages while paged fields still have data, and draw shapes and images inside field bounds.
 * Bundles merge several PDF reports, and master item dictionaries carry dated codes. Templates are
 * built in memory with iTextSharp, and the output is checked with the pdftotext and pdftoppm
 * command-line tools.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using Telnovik.Reporting;
using Xunit;

namespace ReportInputSystem.Tests
{
	public class ReportingTests
	{
		class RowsReport : ReportDefineTXT<EmptyReportArgs>
		{
			readonly string filename;
			public RowsReport(string filename) : base("rows") { this.filename = filename; }
			public override string GetFilename(DataService service, EmptyReportArgs args) { return filename; }
			protected override DataOutputResult CreateFormat(DataService service, EmptyReportArgs args)
			{
				var rows = new[] { new { Name = "Doe, J", Qty = 3 }, new { Name = "Smith", Qty = 12 } };
				// Name is picked by property name; Qty gets the header 数量 and the format {0:D3},
				// so 3 becomes 003 and 12 becomes 012.
				return DataOutputResult.Create(rows).DefineColumn("Name").DefineColumn(r => r.Qty, "数量", "{0:D3}");
			}
		}

		[Fact]
		public void CsvExportPicksFormatterByExtension()
		{
			var bytes = new RowsReport("rows.csv").GetResult(new DataService(), new EmptyReportArgs());
			var text = new StreamReader(new MemoryStream(bytes), Encoding.UTF8).ReadToEnd();
			var nl = Environment.NewLine;
			// Only the value that holds a comma is quoted.
			Assert.Equal("Name,数量" + nl + "\"Doe, J\",003" + nl + "Smith,012" + nl, text);
			// The .txt extension has no formatter, so GetResult throws NotSupportedException.
			Assert.Throws<NotSupportedException>(() => new RowsReport("rows.txt").GetResult(new DataService(), new EmptyReportArgs()));

			// 共有の CSV フォーマッタで同時に出力しても、列は混ざらない
			var one = DataOutputResult.Create(new[] { new { A = 1 } }).DefineColumn("A");
			var two = DataOutputResult.Create(new[] { new { B = 2, C = 3 } }).DefineColumn("B").DefineColumn("C");
			// 2000 parallel calls alternate between a one-column and a two-column result on the
			// single shared formatter. The byte order mark is trimmed because Encoding.GetString
			// keeps it, while StreamReader drops it.
			Parallel.For(0, 2000, i =>
			{
				var csv = i % 2 == 0 ? one.GetBytes(DataOutputFormatter.Formatters[".csv"]) : two.GetBytes(DataOutputFormatter.Formatters[".csv"]);
				Assert.Equal(i % 2 == 0 ? "A" + nl + "1" + nl : "B,C" + nl + "2,3" + nl, Encoding.UTF8.GetString(csv).TrimStart('\uFEFF'));
			});
		}

		// テスト用のテンプレート: 名前ごとのテキストフィールドを上から 20pt おきに並べる
		static byte[] Template(params string[] names)
		{
			return Template(350, names);
		}

		static byte[] Template(float width, params string[] names)
		{
			var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
			using (var output = new MemoryStream())
			{
				var writer = PdfWriter.GetInstance(document, output);
				document.Open();
				// Marking the page as not empty makes iTextSharp write the page, even though only
				// annotations are added to it.
				writer.PageEmpty = false;
				for (int i = 0; i < names.Length; i++)
				{
					// Each field is 16pt tall and the next one sits 20pt lower: the first spans y
					// 780 to 796, the second 760 to 776, measured from the page bottom.
					var field = new TextField(writer, new iTextSharp.text.Rectangle(50, 780 - i * 20, 50 + width, 796 - i * 20), names[i]).GetTextField();
					field.Put(PdfName.Da, new PdfString("/MSGothic 10 Tf 0 g"));
					writer.AddAnnotation(field);
				}
				document.Close();
				return output.ToArray();
			}
		}

		// poppler の pdftotext で読んだページごとのテキスト
		static string[] PdfPages(byte[] pdf)
		{
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, pdf);
			var start = new ProcessStartInfo("pdftotext", "-layout " + path + " -") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
			using (var process = Process.Start(start))
			{
				// Standard output is read to the end before waiting, so the process cannot block
				// on a full pipe.
				var text = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				File.Delete(path);
				// pdftotext ends each page with a form feed; trimming the last one avoids an empty
				// final element.
				return text.TrimEnd('\f').Split('\f');
			}
		}

		class FormReport<TModel> : ReportDefinePDF<TModel, EmptyReportArgs> where TModel : IPdfReportingContext
		{
			readonly byte[][] templates;
			readonly TModel model;
			// 2ページ目以降は next のテンプレートを順に使う
			public FormReport(byte[] template, TModel model, params byte[][] next) : base("form") { templates = new[] { template }.Concat(next).ToArray(); this.model = model; }
			/// <summary>
			/// Template numbers count from 1, and numbers past the last template reuse it: with two
			/// templates, number 3 gives Min(3, 2) - 1 = index 1.
			/// </summary>
			protected override byte[] GetTemplate(int templateNumber) { return templates[Math.Min(templateNumber, templates.Length) - 1]; }
			public override TModel GetModel(DataService service, EmptyReportArgs args) { return model; }
			public override string GetFilename(DataService service, EmptyReportArgs args) { return "form.pdf"; }
		}

		public class Item { public string Name { get; set; } }
		public class Owner { public string Name { get; set; } }

		public class FormModel : IPdfReportingContext
		{
			public int PageNumber { get; set; }
			public int TotalPages { get; set; }
			public Owner Owner { get; set; }
			public Dictionary<string, string> Codes { get; set; }
			/// <summary>
			/// For 1234567 the Amount field reads 1,234,567円.
			/// </summary>
			[DisplayFormat(DataFormatString = "{0:#,0}円")]
			public int Amount { get; set; }
			public List<Item> Items { get; set; }
			public string Notes { get; set; }
			public PdfDrawing Mark { get; set; }
			public Image Logo { get; set; }
		}

		static FormModel Model(int items, string notes)
		{
			return new FormModel
			{
				Owner = new Owner { Name = "山田" },
				Codes = new Dictionary<string, string> { { "a", "コードA" } },
				Amount = 1234567,
				Items = Enumerable.Range(1, items).Select(i => new Item { Name = "item" + i }).ToList(),
				Notes = notes,
			};
		}

		/// <summary>
		/// Puts one field per given name on a single template and returns the text of each rendered
		/// page.
		/// </summary>
		static string[] Generate(FormModel model, params string[] fields)
		{
			return PdfPages(new FormReport<FormModel>(Template(fields), model).GetResult(new DataService(), new EmptyReportArgs()));
		}

		[Fact]
		public void PdfFormFillsPathsIndexersFormatsAndPagesItems()
		{
			// Items/3 shows three items per page and prints nothing itself; Items[0] to Items[2]
			// index within the current page. So 5 items give 2 pages: item1 to item3, then item4
			// and item5 with the third slot empty. The other fields repeat on every page, and
			// PageNumber and TotalPages read 1 and 2, then 2 and 2.
			var pages = Generate(Model(5, ""), "Owner.Name", "Codes[\"a\"]", "Amount", "Items/3", "Items[0].Name", "Items[1].Name", "Items[2].Name", "PageNumber", "TotalPages");
			Assert.Equal(2, pages.Length);
			Assert.Equal(new[] { "山田", "コードA", "1,234,567円", "item1", "item2", "item3", "1", "2" }, pages[0].Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(new[] { "山田", "コードA", "1,234,567円", "item4", "item5", "2", "2" }, pages[1].Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public async Task PdfPagesWhileAnyPagedFieldHasMore()
		{
			// Pages continue while any paged field still has data. 7 items at 3 per page need 3
			// pages, and 3 note lines at 2 per page need 2, so there are 3 pages and n3 lands on
			// page 2.
			var pages = Generate(Model(7, "n1\r\nn2\r\nn3"), "Items/3", "Items[0].Name", "Items[1].Name", "Items[2].Name", "Notes@2");
			Assert.Equal(3, pages.Length);
			Assert.Contains("item7", pages[2]);
			Assert.Contains("n3", pages[1]);

			// 2ページ目のテンプレートには明細の欄が無い
			var form = new FormReport<FormModel>(Template("Items/3", "Items[0].Name", "Items[1].Name", "Items[2].Name", "Notes@2"), Model(3, "n1\r\nn2\r\nn3"), Template("Owner.Name", "Notes@2"));
			pages = PdfPages(form.GetResult(new DataService(), new EmptyReportArgs()));
			Assert.Equal(2, pages.Length);
			Assert.Contains("item3", pages[0]);
			Assert.Equal(new[] { "山田", "n3" }, pages[1].Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries));

			// 1文字も入らない幅の欄でも、1行に1文字ずつ送る
			var narrow = Task.Run(() => PdfPages(new FormReport<FormModel>(Template(6, "Notes@2"), Model(0, "abc")).GetResult(new DataService(), new EmptyReportArgs())));
			Assert.Same(narrow, await Task.WhenAny(narrow, Task.Delay(TimeSpan.FromSeconds(60))));
			Assert.Equal(2, (await narrow).Length);
		}

		[Fact]
		public void PdfFieldForMissingPropertyThrows()
		{
			// Owner has no Age property, and the error message must name the path.
			var report = new FormReport<FormModel>(Template("Owner.Age"), Model(1, ""));
			var error = Assert.Throws<ArgumentException>(() => report.GetResult(new DataService(), new EmptyReportArgs()));
			Assert.Contains("Owner.Age", error.Message);
		}

		[Fact]
		public void PdfDrawsShapesAndImagesInFieldBounds()
		{
			var png = new MemoryStream();
			using (var red = new Bitmap(8, 8))
			{
				using (var g = Graphics.FromImage(red)) g.Clear(Color.Red);
				red.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			}
			var model = Model(0, "");
			model.Mark = PdfDrawing.BorderAll;
			model.Logo = Image.FromStream(png);
			var pdf = new FormReport<FormModel>(Template("Mark", "Logo"), model).GetResult(new DataService(), new EmptyReportArgs());

			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, pdf);
			// At 72 dpi one pixel equals one PDF point, and -singlefile writes the image to the
			// given path plus .png.
			Process.Start("pdftoppm", "-r 72 -png -singlefile " + path + " " + path).WaitForExit();
			using (var page = new Bitmap(path + ".png"))
			{
				// Mark の枠 (50,780)-(400,796) の左辺と、Logo の欄 (50,760)-(400,776) の中
				Assert.True(page.GetPixel(50, 842 - 788).GetBrightness() < 0.8f);
				Assert.Equal(Color.Red.ToArgb(), page.GetPixel(200, 842 - 768).ToArgb());
				// y 740 lies below both fields and stays white, so the image does not spill
				// outside its field.
				Assert.Equal(Color.White.ToArgb(), page.GetPixel(200, 842 - 740).ToArgb());
			}
			File.Delete(path);
			File.Delete(path + ".png");
		}

		public class TitleArgs { public string Title { get; set; } }
		public class TitleModel : IPdfReportingContext
		{
			public int PageNumber { get; set; }
			public int TotalPages { get; set; }
			public string Title { get; set; }
		}

		class TitleReport : ReportDefinePDF<TitleModel, TitleArgs>
		{
			public TitleReport(string id) : base(id) { }
			protected override byte[] GetTemplate(int templateNumber) { return Template("Title"); }
			public override TitleModel GetModel(DataService service, TitleArgs args) { return new TitleModel { Title = args.Title }; }
			public override string GetFilename(DataService service, TitleArgs args) { return ReportID + ".pdf"; }
		}

		// 呼び出し側のコントローラ: 接頭辞ごとに引数を与える
		class PrefixController : IReportController
		{
			public List<string> Prefixes = new List<string>();
			public bool TryUpdateModel<TModel>(TModel model) where TModel : class { return TryUpdateModel(model, ""); }
			public bool TryUpdateModel<TModel>(TModel model, string prefix) where TModel : class
			{
				Prefixes.Add(prefix);
				(model as TitleArgs).Title = prefix + "-title";
				// Each call is recorded and fills Title from the prefix; only the prefix bad
				// fails.
				return prefix != "bad";
			}
			public void AddModelError(string key, Exception exception) { }
			public void AddModelError(string key, string errorMessage) { }
		}

		[Fact]
		public void BundleTakesArgsByReportIdAndMergesPdf()
		{
			var bundle = new ReportDefineBundlePDF("bundle") { new TitleReport("first"), new TitleReport("second") };
			var controller = new PrefixController();
			bool ok;
			// GetArgs asks the controller once per contained report, in order, with the report ID
			// as the prefix; ok is true only when every call succeeds.
			var args = bundle.GetArgs(controller, out ok);
			Assert.True(ok);
			Assert.Equal(new[] { "first", "second" }, controller.Prefixes);
			// The bundle takes the first report's file name, and the merged PDF holds one page per
			// report in the same order.
			Assert.Equal("first.pdf", bundle.GetFilename(new DataService(), args));
			var pages = PdfPages(bundle.GetResult(new DataService(), args));
			Assert.Equal(new[] { "first-title", "second-title" }, pages.Select(p => p.Trim()));

			bundle = new ReportDefineBundlePDF("bundle") { new TitleReport("first"), new TitleReport("bad") };
			bundle.GetArgs(controller, out ok);
			Assert.False(ok);
		}

		[Fact]
		public void MasterDictionaryNamesAndCodesByDate()
		{
			var april = new DateTime(2020, 4, 1);
			// Create maps ids to names, and Attach adds dated codes keyed by id. GetName gives an
			// empty string for null and E! for an unknown id; GetCode gives E! for an id with no
			// code on that date.
			var dict = MasterItemDictionary.Create(new[] { Tuple.Create(1, "東京"), Tuple.Create(2, "大阪") }, t => t.Item1, t => t.Item2)
				.Attach(new[] { Tuple.Create(april, "T01", 1) }, r => r.Item1, r => r.Item2, r => r.Item3);
			Assert.Equal("東京", dict.GetName(1));
			Assert.Equal("", dict.GetName(null));
			Assert.Equal("E!", dict.GetName(9));
			Assert.Equal("T01", dict.GetCode(april, 1));
			Assert.Equal("E!", dict.GetCode(april, 2));
			Assert.Equal("", dict.GetCode(april, null));

			var october = new DateTime(2020, 10, 1);
			// Names and dated codes are built from one list; of the two records for id 3, the
			// October date picks N13.
			var history = MasterItemDictionary.Create(new[] { Tuple.Create(3, "名古屋", april, "N03"), Tuple.Create(3, "名古屋", october, "N13") }, t => t.Item2, t => t.Item1, t => t.Item3, t => t.Item4, name => name);
			Assert.Equal("名古屋", history.GetName(3));
			Assert.True(history.ContainsRireki(april, 3));
			Assert.Equal("N13", history.GetCode(october, 3));
		}

		[Fact]
		public void MasterDictionaryRejectsHistoryForUnknownId()
		{
			var dict = MasterItemDictionary.Create(new[] { Tuple.Create(1, "東京") }, t => t.Item1, t => t.Item2);
			// Adding a dated code for id 2, which has no name entry, throws KeyNotFoundException.
			Assert.Throws<KeyNotFoundException>(() => dict.Add(new DateTime(2020, 4, 1), 2, "X"));
		}
	}
}
