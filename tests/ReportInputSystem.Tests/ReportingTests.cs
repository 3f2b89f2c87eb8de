using System;
using System.IO;
using System.Text;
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
				return DataOutputResult.Create(rows).DefineColumn("Name").DefineColumn(r => r.Qty, "数量", "{0:D3}");
			}
		}

		[Fact]
		public void CsvExportPicksFormatterByExtension()
		{
			var bytes = new RowsReport("rows.csv").GetResult(new DataService(), new EmptyReportArgs());
			var text = new StreamReader(new MemoryStream(bytes), Encoding.UTF8).ReadToEnd();
			var nl = Environment.NewLine;
			Assert.Equal("Name,数量" + nl + "\"Doe, J\",003" + nl + "Smith,012" + nl, text);
			Assert.Throws<NotSupportedException>(() => new RowsReport("rows.txt").GetResult(new DataService(), new EmptyReportArgs()));
		}
	}
}
