/*
 * Builds the report entry form and pre-fills the student number and name from the shared settings.
 * It writes those two fields back to the settings file when the form closes and again before each
 * PDF export. The PDF button hands this form to a DataService and writes the bytes from
 * ReportOutputDefine to the file name it returns.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Telnovik.Reporting;

namespace ReportInputSystem
{
	/// <summary>
	/// レポート入力画面.
	/// </summary>
	public class ReportInput : Form
	{
		internal TextBox txtGakusekiNo;
		internal TextBox txtName;
		internal TextBox txtSchoolName;
		internal TextBox txtKamokuName;
		internal TextBox txtSetsudai;
		internal TextBox txtHonbun;
		internal VScrollBarCustom vScrollHonbun;
		internal TextBox txtSankoBunken;

		public ReportInput()
		{
			Text = "レポート入力";
			ClientSize = new System.Drawing.Size(580, 640);
			txtGakusekiNo = AddField("学籍番号", 12, 1);
			txtName = AddField("氏名", 40, 1);
			txtSchoolName = AddField("学校名", 68, 1);
			txtKamokuName = AddField("科目名", 96, 1);
			txtSetsudai = AddField("設題", 124, 1);
			txtHonbun = AddField("本文", 152, 24);
			// Narrows the body box by 18 pixels to leave room for the custom scroll bar placed 2
			// pixels to its right.
			txtHonbun.Width -= 18;
			txtHonbun.WordWrap = false;
			// Keeps the scroll range at the last line index. For example, 30 lines give a maximum
			// of 29, and empty text gives 0.
			txtHonbun.TextChanged += (s, e) => vScrollHonbun.Maximum = Math.Max(txtHonbun.Lines.Length - 1, 0);
			vScrollHonbun = new VScrollBarCustom { TargetControl = txtHonbun, Left = txtHonbun.Right + 2, Top = txtHonbun.Top, Height = txtHonbun.Height, Maximum = 0 };
			// Sets one page step to the number of whole lines that fit in the visible client area.
			vScrollHonbun.LargeChange = txtHonbun.ClientSize.Height / txtHonbun.Font.Height;
			Controls.Add(vScrollHonbun);
			txtSankoBunken = AddField("参考文献", txtHonbun.Bottom + 8, 4);
			var btnPdf = new Button { Text = "PDF出力", Left = 96, Top = txtSankoBunken.Bottom + 8, Width = 100 };
			// Shows the full path of the written PDF.
			btnPdf.Click += (s, e) => MessageBox.Show(OutputPdf());
			Controls.Add(btnPdf);

			// 学籍番号と氏名は設定から表示する
			txtGakusekiNo.Text = Settings.Instance.GakusekiNo;
			txtName.Text = Settings.Instance.GakuseiName;
			FormClosed += (s, e) => SaveSettings();
		}

		// ラベルとテキストボックスを配置する
		TextBox AddField(string label, int top, int lines)
		{
			var box = new TextBox { Left = 96, Top = top, Width = 470, Multiline = lines > 1, AcceptsReturn = lines > 1 };
			// Makes a multiline box tall enough for the requested number of lines. For example, 4
			// lines with a 12-pixel font give 54 pixels.
			if (lines > 1) box.Height = box.Font.Height * lines + 6;
			Controls.Add(new Label { Text = label, Left = 12, Top = top + 3, Width = 80 });
			Controls.Add(box);
			return box;
		}

		// 学籍番号と氏名を設定ファイルに保存する
		void SaveSettings()
		{
			Settings.Instance.GakusekiNo = txtGakusekiNo.Text;
			Settings.Instance.GakuseiName = txtName.Text;
			Settings.SaveToXmlFile();
		}

		// レポートをPDFに出力し、出力先のパスを返す
		internal string OutputPdf()
		{
			SaveSettings();
			var service = new DataService { rpi = this };
			var define = new ReportOutputDefine();
			var args = new EmptyReportArgs();
			// Resolves a relative file name against the current directory. WriteAllBytes
			// overwrites any existing file at that path.
			var path = Path.GetFullPath(define.GetFilename(service, args));
			File.WriteAllBytes(path, define.GetResult(service, args));
			return path;
		}
	}
}
