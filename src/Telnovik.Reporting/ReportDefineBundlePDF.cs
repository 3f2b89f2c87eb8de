/*
 * Combines several PDF report definitions into one report whose arguments are a dictionary keyed
 * by each child's ReportID. Argument creation and binding visit the children in order, binding
 * each one under its ReportID as the prefix. Output concatenates the children that have output
 * into one PDF, and the file name comes from the first child.
 */
using System;
using System.Collections.Generic;
using Telnovik.Utils;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Telnovik.Reporting {
    public class ReportDefineBundlePDF : ReportDefine<Dictionary<string, object>>, IEnumerable<ReportDefine> {
        /// <summary>
        /// Holds the children in registration order; this order decides the page order and which
        /// child names the file.
        /// </summary>
        NamedList<ReportDefine> bundleReports = new NamedList<ReportDefine>(true);

        public ReportDefineBundlePDF(string id)
            : base(id)
        {
        }

        public override Dictionary<string, object> CreateArgs() {
            var result = new Dictionary<string, object>();
            foreach (var dfn in bundleReports)
                result.Add(dfn.ReportID, dfn.CreateArgObject());
            return result;
        }

        /// <summary>
        /// Passes every call to the wrapped controller, adding this child's ReportID as the binding
        /// prefix when no prefix is given; an explicit prefix is passed through unchanged.
        /// </summary>
        class PrefixAppender : IReportController {
            readonly string prefix;
            readonly IReportController parent;

            public PrefixAppender(string prefix, IReportController parent) {
                this.prefix = prefix;
                this.parent = parent;
            }

            public bool TryUpdateModel<TModel>(TModel model) where TModel : class {
                return this.TryUpdateModel(model, prefix);
            }

            public bool TryUpdateModel<TModel>(TModel model, string prefix) where TModel : class {
                return parent.TryUpdateModel(model, prefix);
            }

            public void AddModelError(string key, Exception exception) {
                parent.AddModelError(key, exception);
            }

            public void AddModelError(string key, string errorMessage) {
                parent.AddModelError(key, errorMessage);
            }
        }

        public override Dictionary<string, object> GetArgs(IReportController controller, out bool result) {
            var args = new Dictionary<string, object>();
            result = true;
            foreach (var dfn in bundleReports) {
                var appender = new PrefixAppender(dfn.ReportID, controller);
                bool r;
                // GetArgObject runs before r is combined, so every child is bound even after an
                // earlier one has failed.
                args.Add(dfn.ReportID, dfn.GetArgObject(appender, out r));
                result = result && r;
            }
            return args;
        }

        public override string GetFilename(DataService service, Dictionary<string, object> args) {
            // The bundle's file name is the first registered child's file name, computed with that
            // child's own arguments.
            var dfn = bundleReports[0];
            return dfn.GetFilename(service, args[dfn.ReportID]);
        }

        public override byte[] GetResult(DataService service, Dictionary<string, object> args) {
            byte[] data = null;
            var doc = new iTextSharp.text.Document();
            using (var dest = new System.IO.MemoryStream()) {
                var writer = new PdfSmartCopy(doc, dest);
                foreach (var dfn in bundleReports) {
                    var arg = args [dfn.ReportID];
                    if (dfn.HasOutput(service, arg)) {
                        var part = dfn.GetResult(service, arg);
                        // The first part is kept as raw bytes. The copy document is opened only
                        // when a second part appears, so a single part is returned untouched.
                        if (data == null) {
                            data = part;
                        } else {
                            PdfReader reader;
                            if (!doc.IsOpen()) {
                                doc.Open();
                                reader = new PdfReader(data);
                                try {
                                    // iText pages are numbered from 1, hence the pre-increment: p
                                    // is 0 for the check and 1 for the first import.
                                    for (int p = 0; p < reader.NumberOfPages; )
                                        writer.AddPage(writer.GetImportedPage(reader, ++p));
                                } finally {
                                    reader.Close();
                                }
                            }

                            reader = new PdfReader(part);
                            try {
                                for (int p = 0; p < reader.NumberOfPages; )
                                    writer.AddPage(writer.GetImportedPage(reader, ++p));
                            } finally {
                                reader.Close();
                            }
                        }

                    }
                }

                // If at most one part was produced, the document was never opened and data is
                // returned directly; it is null when no child had output.
                if (doc.IsOpen()) {
                    doc.Close();
                    return dest.ToArray();
                } else
                    return data;
            }
        }

        /// <summary>
        /// Only ReportDefinePDF definitions can join the bundle.
        /// </summary>
        public void Add<M, A>(ReportDefinePDF<M, A> report)
            where M : IPdfReportingContext
            where A : class, new()
        {
            bundleReports.Add(report);
        }

        #region IEnumerable<ReportDefine> のメンバ

        public IEnumerator<ReportDefine> GetEnumerator() {
            return bundleReports.GetEnumerator();
        }

        #endregion

        #region IEnumerable のメンバ

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion
    }
}
