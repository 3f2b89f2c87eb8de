/*
 * Declares an empty class with no members and a service class exposing one settable ReportInput
 * property.
 */
namespace Telnovik.Reporting {
    using System.Diagnostics.Contracts;
    using ReportInputSystem;
    using System.ComponentModel.DataAnnotations;
    using Telnovik.Utils.IO;


    /// <summary>
    /// 以降の処理が不要であることを表します。
    /// </summary>
    public class EmptyReportArgs {
    }

    public class DataService {
        // 帳票情報
        public ReportInput rpi { get; set; }
    }
}
