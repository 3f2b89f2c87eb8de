/*
 * Builds the PDF report from the input screen and the saved student settings. The file name comes
 * from the student number and the subject. Every page uses one embedded template. The body text is
 * cut into template lines of at most LineLength characters.
 */
using System;
using System.IO;
using System.Linq;
using Telnovik.Reporting;

namespace ReportInputSystem
{
	/// <summary>
	/// レポートのPDF帳票定義.
	/// </summary>
	class ReportOutputDefine : ReportDefinePDF<ReportOutputData, EmptyReportArgs>
	{
		// テンプレート1行に入る文字数
		internal const int LineLength = 40;

		public ReportOutputDefine()
			: base("ReportOutput")
		{
		}

		// 全ページ同じテンプレートを使う
		protected override byte[] GetTemplate(int templateNumber)
		{
			using (var stream = typeof(ReportOutputDefine).Assembly.GetManifestResourceStream("ReportInputSystem.ReportTemplate.pdf"))
			using (var bytes = new MemoryStream())
			{
				stream.CopyTo(bytes);
				return bytes.ToArray();
			}
		}

		public override string GetFilename(DataService service, EmptyReportArgs args)
		{
			// For example, C777 and 国語 give C777_国語.pdf; each character that is invalid in a file
			// name, such as a slash, becomes one underscore.
			var filename = Settings.Instance.GakusekiNo + "_" + service.rpi.txtKamokuName.Text + ".pdf";
			// ファイル名に使えない文字（フォルダの区切りなど）は "_" にして、今のフォルダに書く
			return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
		}

		// 画面と設定から帳票のモデルを作る
		public override ReportOutputData GetModel(DataService service, EmptyReportArgs args)
		{
			var rpi = service.rpi;
			// soumoji adds up the characters of every body line, not counting line breaks.
			var model = new ReportOutputData
			{
				gakusekino = Settings.Instance.GakusekiNo,
				name = Settings.Instance.GakuseiName,
				schoolname = rpi.txtSchoolName.Text,
				kamokuname = rpi.txtKamokuName.Text,
				setsudai = rpi.txtSetsudai.Text,
				sankobunken = rpi.txtSankoBunken.Text,
				printDate = DateTime.Today.ToString("yyyy/MM/dd"),
				soumoji = rpi.txtHonbun.Lines.Sum(line => line.Length),
			};
			// 本文は1行ずつ、テンプレートの1行に入らない部分は次の行に送る
			foreach (var line in rpi.txtHonbun.Lines)
			{
				// The i == 0 test makes an empty line still add one empty ReportLine, so blank
				// lines keep their place. A 45-character line runs with i = 0 and i = 40, giving
				// 40 characters and then 5.
				for (int i = 0; i == 0 || i < line.Length; i += LineLength)
					model.reportline.Add(new ReportLine { text = line.Substring(i, Math.Min(LineLength, line.Length - i)) });
			}
			return model;
		}
	}
}
