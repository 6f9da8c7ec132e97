using System;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// The stored view of a report's schedule policy (the policy itself lives in the controller).
    /// </summary>
    public sealed class ReportSchedule : Document
    {
        /// <summary>
        /// The id of the policy.
        /// </summary>
        public string Id { get; set; }

        public string ReportId { get; set; }

        public string TemplateId { get; set; }

        public bool Enabled { get; set; }

        public ScheduleType ScheduleType { get; set; }

        public DistributionMethod Distribution { get; set; }

        public string DocumentFormat { get; set; }

        public PrintingOptions PrinterOptions { get; set; }

        public ReportParameter[] ReportParameters { get; set; }

        public string CreatedBy { get; set; }

        public DateTime CreationDate { get; set; }

        public string ModifiedBy { get; set; }

        public DateTime ModifiedDate { get; set; }
    }
}
