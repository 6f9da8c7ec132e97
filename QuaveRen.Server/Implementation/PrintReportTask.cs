using QuaveRen.Server.Execution;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a task that must print a report.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited")]
    public sealed class PrintReportTask : ReportTask
    {
        /// <summary>
        /// Gets or sets printer name.
        /// </summary>
        /// <value>Printer name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets printing options.
        /// </summary>
        public PrintingOptions PrinterOptions { get; set; }
    }
}
