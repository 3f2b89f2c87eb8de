/*
 * Produces a text report: the extension of the output file name selects a registered formatter,
 * and the data built by CreateFormat is serialized through it into bytes.
 */
using System;
using System.IO;
using System.Text;
using Telnovik.Utils;

namespace Telnovik.Reporting
{
	public abstract class ReportDefineTXT<TArgs> : ReportDefine<TArgs>
		where TArgs : class, new()
	{
		protected abstract DataOutputResult CreateFormat(DataService service, TArgs args);
		protected ReportDefineTXT(string id)
			: base(id)
		{
		}

		//--------------------------------------------------------------
		// フォーマッターを探す
		//--------------------------------------------------------------
		protected virtual DataOutputFormatter GetFormatter(string filename, DataService service, TArgs args)
		{
			DataOutputFormatter formatter;
			var extname = Path.GetExtension(filename);
			// The lookup key includes the leading dot, e.g. ".csv"; an extension with no
			// registered formatter throws NotSupportedException.
			if (!DataOutputFormatter.Formatters.TryGetValue(extname, out formatter))
				throw new NotSupportedException("サポートしていない拡張子: " + extname);
			return formatter;
		}
		public override sealed byte[] GetResult(DataService service, TArgs args)
		{
			var filename = GetFilename(service, args);
			var formatter = GetFormatter(filename, service, args);

			return CreateFormat(service, args).GetBytes(formatter);
		}
	}
}
