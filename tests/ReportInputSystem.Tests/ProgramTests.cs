/*
 * Drives the form program from end to end. Startup loads the saved student details into the
 * window, and closing the window saves them again. The body scroll bar follows the line count and
 * sends native scroll messages. A long body becomes a two-page PDF. The tests share the static
 * Settings.Instance and its saved file, so test parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using iTextSharp.text.pdf;
using Telnovik.Reporting;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReportInputSystem.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void MainLoadsSettingsAndOpensWindow()
		{
			// Saving and then clearing the instance makes the entry point load the values back
			// from the file instead of reusing them from memory.
			Settings.Instance = new Settings { GakusekiNo = "A001", GakuseiName = "山田" };
			Settings.SaveToXmlFile();
			Settings.Instance = null;
			string number = null;
			EventHandler idle = null;
			// The idle handler removes itself first so it runs only once, after the window is up;
			// closing the window is what lets the entry point call return.
			idle = (s, e) =>
			{
				Application.Idle -= idle;
				var shown = (ReportInput)Application.OpenForms[0];
				number = shown.txtGakusekiNo.Text + "/" + shown.txtName.Text;
				shown.Close();
			};
			Application.Idle += idle;
			typeof(ReportInput).Assembly.EntryPoint.Invoke(null, null);
			Assert.Equal("A001/山田", number);
		}

		[Fact]
		public void StudentDetailsAreShownAgainAfterClose()
		{
			using (var form = new ReportInput())
			{
				form.Show();
				form.txtGakusekiNo.Text = "B123";
				form.txtName.Text = "佐藤 花子";
				form.Close();
			}
			// Reloading from the file shows that closing the first form wrote the typed details
			// out.
			Settings.Instance = null;
			Settings.LoadFromXmlFile();
			using (var form = new ReportInput())
			{
				Assert.Equal("B123", form.txtGakusekiNo.Text);
				Assert.Equal("佐藤 花子", form.txtName.Text);
			}
		}

		[Fact]
		public void ScrollBarRangeFollowsBodyLines()
		{
			using (var form = new ReportInput())
			{
				form.Show();
				// Sixty empty strings joined by newlines make 60 lines, so the scroll maximum is
				// the line count minus one.
				form.txtHonbun.Text = string.Join(Environment.NewLine, new string[60]);
				Assert.Equal(59, form.vScrollHonbun.Maximum);
				var onScroll = typeof(VScrollBarCustom).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic);
				// Scroll events are raised through the non-public OnScroll. ScrollEventArgs takes
				// the event type, then the old and new values, so this moves from 0 to 10.
				onScroll.Invoke(form.vScrollHonbun, new object[] { new ScrollEventArgs(ScrollEventType.ThumbTrack, 0, 10) });

				// 先頭まで1ページ無いときのページアップは、先頭までの3行だけ戻す
				var sent = NativeStderr(() => onScroll.Invoke(form.vScrollHonbun, new object[] { new ScrollEventArgs(ScrollEventType.LargeDecrement, 3, 0) }));
				Assert.Contains("0xb6, (nil), 0xfffffffd)", sent);
			}
		}

		[DllImport("libc")] static extern int dup(int fd);
		[DllImport("libc")] static extern int dup2(int fd, int fd2);

		// Mono の user32 の代用品が標準エラーに書く SendMessage の呼出しを読む
		static string NativeStderr(Action action)
		{
			var path = Path.GetTempFileName();
			using (var file = new FileStream(path, FileMode.Open, FileAccess.Write))
			{
				// Redirecting file descriptor 2 captures text that native code writes straight to
				// stderr, which Console redirection would not see. The finally puts the saved
				// descriptor back even if the action throws.
				var saved = dup(2);
				dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
				try { action(); } finally { dup2(saved, 2); }
			}
			var text = File.ReadAllText(path);
			File.Delete(path);
			return text;
		}

		[Fact]
		public void ReportPdfRunsOverPagesWithBodyLinesInOrder()
		{
			using (var form = new ReportInput())
			{
				form.txtGakusekiNo.Text = "C777";
				form.txtKamokuName.Text = "国語";
				var lines = Enumerable.Range(1, 50).Select(i => "行" + i).ToList();
				// This line is 5 characters over LineLength and is split into two model lines, so
				// 50 input lines give 51.
				lines[2] = new string('あ', ReportOutputDefine.LineLength + 5);
				form.txtHonbun.Lines = lines.ToArray();

				var model = new ReportOutputDefine().GetModel(new DataService { rpi = form }, new EmptyReportArgs());
				var texts = model.reportline.Select(l => l.text).ToList();
				Assert.Equal(51, texts.Count);
				Assert.Equal(new[] { "行1", "行2", new string('あ', ReportOutputDefine.LineLength), "あああああ", "行4" }, texts.Take(5));
				Assert.Equal("行50", texts.Last());
				Assert.Equal(lines.Sum(l => l.Length), model.soumoji);

				var path = form.OutputPdf();
				Assert.Equal("C777_国語.pdf", Path.GetFileName(path));
				var reader = new PdfReader(File.ReadAllBytes(path));
				Assert.Equal(2, reader.NumberOfPages);
				reader.Close();
				File.Delete(path);
			}
		}
	}
}
