/*
 * Round-trips text data through Telnovik.Utils.IO. Objects are written as CSV from their
 * properties or from registered selectors, and CSV is read back with quotes removed. Fixed-length
 * block files are padded by column type in Shift_JIS. Write and Read wrap a format's writer and
 * reader around a memory stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telnovik.Utils.IO;
using Xunit;

namespace ReportInputSystem.Tests
{
	public class TextFileTests
	{
		public class Person
		{
			public string Name { get; set; }
			public int Qty { get; set; }
			public DateTime Since { get; set; }
		}

		public class Order
		{
			public int No { get; set; }
			public Person Customer { get; set; }
		}

		static byte[] Write(TextDataSettings format, Action<TextDataWriter> write)
		{
			var stream = new MemoryStream();
			var writer = format.CreateWriter(stream);
			write(writer);
			// Close flushes the writer before the bytes are taken; ToArray still works after the
			// memory stream is closed.
			writer.Close();
			return stream.ToArray();
		}

		static string[][] Read(TextDataSettings format, byte[] bytes)
		{
			using (var reader = format.CreateReader(new MemoryStream(bytes)))
				return reader.GetLines().Select(row => ((System.Collections.Generic.IEnumerable<TextDataColumn>)row).Select(col => col.Value).ToArray()).ToArray();
		}

		[Fact]
		public void CsvObjectsWrittenByHelperReadBack()
		{
			var people = new[] { new Person { Name = "Doe, J", Qty = 3, Since = new DateTime(2020, 4, 1) }, new Person { Name = "Smith", Qty = 12, Since = new DateTime(2021, 5, 6, 7, 8, 9) } };
			var helper = ObjectWriteHelper.Create(people);
			helper.AddProperties();
			var format = new CsvFormat { LineSeparator = "\r\n" };
			helper.ExportColumns(format, helper.CreatePropertyColumnFormat);
			var bytes = Write(format, writer => helper.Write(writer, people));

			// String and date columns come out quoted, headers included, and dates use yyyy/MM/dd
			// HH:mm:ss; the integer column is not quoted.
			Assert.Equal("\"Name\",Qty,\"Since\"\r\n\"Doe, J\",3,\"2020/04/01 00:00:00\"\r\n\"Smith\",12,\"2021/05/06 07:08:09\"\r\n",
				Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
			// Reading drops the header line, so rows[0] is the first data row.
			var rows = Read(new CsvFormat { LineSeparator = "\r\n" }, bytes);
			Assert.Equal(new[] { "Doe, J", "3", "2020/04/01 00:00:00" }, rows[0]);
			Assert.Equal(new[] { "Smith", "12", "2021/05/06 07:08:09" }, rows[1]);
		}

		[Fact]
		public void CsvReaderDropsEnclosingQuotesAndUnescapes()
		{
			var text = "Name,Qty,Note\r\n\"Doe, J\",3,\"say \"\"hi\"\"\"\r\n\"\",,plain\r\n";
			var rows = Read(new CsvFormat { LineSeparator = "\r\n" }, Encoding.UTF8.GetBytes(text));
			Assert.Equal(new[] { "Doe, J", "3", "say \"hi\"" }, rows[0]);
			Assert.Equal(new[] { "", "", "plain" }, rows[1]);

			// 途中の空行で読込みを終えない
			rows = Read(new CsvFormat { LineSeparator = "\r\n" }, Encoding.UTF8.GetBytes("A,B\r\n1,2\r\n\r\n3,4\r\n"));
			Assert.Equal(new[] { new[] { "1", "2" }, new[] { "3", "4" } }, rows);
		}

		[Fact]
		public void HelperCollectionWritesColumnsThroughRegisteredSelectors()
		{
			var helper = new ObjectWriteHelper<Person>();
			var helpers = new ObjectWriteHelperCollection();
			// Register lets the Person helper's columns be written from Order rows through
			// o.Customer.
			helpers.Register<Order, Person>(helper, o => o.Customer);
			helpers.Add(helper, "顧客", p => p.Name);
			helpers.Add(helper, "数量", p => p.Qty.ToString());
			var format = new CsvFormat { LineSeparator = "\n" };
			helpers.AddColumns(format, name => new CSVColumnFormat(name));
			var orders = new[] { new Order { No = 1, Customer = new Person { Name = "A B", Qty = 2 } } };
			var bytes = Write(format, writer => helpers.Write(writer, orders));
			Assert.Equal("顧客,数量\n\"A B\",2\n", Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
		}

		static BlockFormat NXNine()
		{
			// LineLength includes the line separator: 10 + 4 + 5 column bytes plus 2 for CRLF
			// makes 21, so the header and two rows take 63 bytes.
			var format = new BlockFormat { LineLength = 21, LineSeparator = "\r\n" };
			format.AddColumn("名前", "N", 10);
			format.AddColumn("ID", "X", 4);
			format.AddColumn("Qty", "9", 5);
			return format;
		}

		[Fact]
		public void BlockFilesPadByColumnTypeInShiftJis()
		{
			var bytes = Write(NXNine(), writer =>
			{
				writer.Write("山田").Write("A1").Write("12").WriteLine();
				writer.Write("").Write("").Write("").WriteLine();
			});
			var sjis = Encoding.GetEncoding(932);
			// N pads with full-width spaces of 2 bytes each, so 山田 plus three of them fills 10
			// bytes. X pads with plain spaces on the right, and 9 pads with zeros on the left.
			Assert.Equal("名前      ID  Qty  \r\n山田　　　A1  00012\r\n　　　　　    00000\r\n", sjis.GetString(bytes));
			Assert.Equal(63, bytes.Length);

			var rows = Read(NXNine(), bytes);
			Assert.Equal(new[] { "山田", "A1", "12" }, rows[0]);
			// Blank N and X fields read back as null, and an all-zero 9 field reads back as 0.
			Assert.Equal(new[] { null, null, "0" }, rows[1]);
		}

		[Fact]
		public void BlockFormatRejectsUnknownTypeAndMissingLineLength()
		{
			Assert.Throws<NotSupportedException>(() => new BlockFormat().AddColumn("x", "Z", 3));
			var format = new BlockFormat();
			format.AddColumn("ID", "X", 4);
			// An unknown type fails as soon as AddColumn is called; a format with no LineLength
			// fails by the time its writer is opened.
			Assert.Throws<ArgumentException>(() => format.CreateWriter(new MemoryStream()).Open());
		}
	}
}
