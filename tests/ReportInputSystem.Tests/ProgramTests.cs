using System;
using System.Reflection;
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
			Settings.Instance = new Settings { GakusekiNo = "A001", GakuseiName = "山田" };
			Settings.SaveToXmlFile();
			Settings.Instance = null;
			ReportInput shown = null;
			string number = null;
			EventHandler idle = null;
			idle = (s, e) =>
			{
				Application.Idle -= idle;
				shown = (ReportInput)Application.OpenForms[0];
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
				form.txtHonbun.Text = string.Join(Environment.NewLine, new string[60]);
				Assert.Equal(59, form.vScrollHonbun.Maximum);
				var onScroll = typeof(VScrollBarCustom).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic);
				onScroll.Invoke(form.vScrollHonbun, new object[] { new ScrollEventArgs(ScrollEventType.ThumbTrack, 0, 10) });
			}
		}
	}
}
