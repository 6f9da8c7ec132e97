/*
 * One run of a report schedule, as its history shows it. It names the schedule and its report, the
 * run's time, status, format and parameters, where the output went, and the error if the run
 * failed. The class only carries these values and checks none of them.
 */
using System;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// One run of a report schedule, as the history of the schedule shows it.
    /// </summary>
    public sealed class ScheduleHistoryItem
    {
        public string ScheduleId { get; set; }

        public string ScheduleName { get; set; }

        public string ReportId { get; set; }

        public string ReportName { get; set; }

        public bool IsExpired { get; set; }

        public string Status { get; set; }

        public DateTime ScheduledTime { get; set; }

        public string DocumentFormat { get; set; }

        public ScheduleType ScheduleType { get; set; }

        public string DocumentLink { get; set; }

        public string SnapshotId { get; set; }

        public bool DistributionIsSkipped { get; set; }

        public ReportParameter[] ReportParameters { get; set; }

        /// <summary>
        /// ErrorMessage, ErrorData and ErrorCode have the same types as TaskFault's Message,
        /// ErrorData and ErrorCode, so a fault's three values fit here as they are.
        /// </summary>
        public string ErrorMessage { get; set; }

        public string[] ErrorData { get; set; }

        public string ErrorCode { get; set; }

        public Guid JobRequestId { get; set; }
    }
}
