using System;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Sealed report task that also carries a file name and printing options.
    /// </summary>
    [Serializable]
    public sealed class PrintReportTask : ReportTask
    {
        /// <summary>
        /// Handled report file name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Printing options that will be applied to ILayoutDocument options
        /// when it is injected in report via ILayoutReportTask context.
        /// </summary>
        public PrintingOptions PrinterOptions { get; set; }
    }
}
