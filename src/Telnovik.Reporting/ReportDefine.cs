/*
 * Defines a report: how its argument object is created and bound from a request, whether it has
 * output, its file name and its result bytes. The generic subclass seals the object-typed members
 * and forwards them, with a cast, to TArgs-typed ones. Concrete reports therefore work only with
 * their own argument type, and an argument of the wrong type fails at that cast.
 */
using Telnovik.Utils;
using System.Collections.Generic;

namespace Telnovik.Reporting {
    public abstract class ReportDefine : INamedItem {
        protected ReportDefine(string id) {
            this.ReportID = id;
        }

        public string ReportID { get; private set; }
        public string ReportName { get; set; }
        public string GuideText { get; set; }

        public abstract object CreateArgObject();
        public abstract object GetArgObject(IReportController controller, out bool result);
        public abstract string GetFilename(DataService service, object args);
        /// <summary>
        /// Puts this definition under the "Report" key for the view.
        /// </summary>
        public virtual void SetupViewData(DataService service, Dictionary<string,object> ViewData) {
            ViewData ["Report"] = this;
        }
        public virtual bool HasOutput(DataService service, object arg) {
            return true;
        }
        public abstract byte[] GetResult(DataService service, object args);

        /// <summary>
        /// The report ID serves as the item name.
        /// </summary>
        string INamedItem.Name {
            get {
                return ReportID;
            }
        }
    }

    public abstract class ReportDefine<TArgs> : ReportDefine
        where TArgs : class, new()
    {
        protected ReportDefine(string id)
            : base(id)
        {
        }

        public virtual TArgs CreateArgs() {
            return new TArgs();
        }

        /// <summary>
        /// Binding goes into a fresh TArgs. The result is whatever TryUpdateModel reports, and the
        /// args are returned even when binding fails.
        /// </summary>
        public virtual TArgs GetArgs(IReportController controller, out bool result) {
            var args = new TArgs();
            result = controller.TryUpdateModel(args);
            return args;
        }

        public sealed override object CreateArgObject() {
            return CreateArgs();
        }

        public sealed override object GetArgObject(IReportController controller, out bool result) {
            return GetArgs(controller, out result);
        }

        public abstract string GetFilename(DataService service, TArgs args);

        public sealed override string GetFilename(DataService service, object args) {
            return GetFilename(service, (TArgs)args);
        }


        public sealed override bool HasOutput(DataService service, object arg) {
            return HasOutput(service, (TArgs)arg);
        }

        public virtual bool HasOutput(DataService service, TArgs args) {
            // Defaults to the base answer, which is always true.
            return base.HasOutput(service, args);
        }

        public abstract byte[] GetResult(DataService service, TArgs args);

        public sealed override byte[] GetResult(DataService service, object args) {
            return GetResult(service, (TArgs)args);
        }
    }
}
