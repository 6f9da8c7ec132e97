/*
 * Converts scheduler policy contracts into the report-facing ReportSchedule and
 * ScheduleHistoryItem shapes. Both extension methods turn the wire Job back into an
 * Implementation.Job through FromDataContract, then pick tasks with OfType and FirstOrDefault, so
 * only the first task of each kind is read. ToHistoryItem also deserializes the journal entry's
 * Details bytes into an ITaskResult and copies fields from whichever result types it matches.
 * ResourceUrlBuilder supplies the base for download links from application settings.
 */
using System;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Extensions;
using QuaveRen.Server.Scheduling;
using Schedule = QuaveRen.Server.Scheduling.Schedule;

namespace QuaveRen.Server.Remoting.Controller
{
    public static class ConvertPolicy
    {
        #region Export to Schedule Transition
        /// <summary>
        /// Accession code suffix that ToHistoryItem checks to decide whether to look for an
        /// ExportDocumentTask instead of a ReportTask.
        /// </summary>
        const string sendEmail = "-sendemail";

        /// <summary>
        /// Returns null for a null policy; otherwise copies identity and audit fields straight from
        /// the policy, with both dates converted to UTC, and lets the job's tasks refine report id,
        /// parameters, format and schedule type.
        /// </summary>
        public static ReportSchedule ToReportSchedule(this Policy policy)
        {
            if (policy == null)
            {
                return null;
            }

            var schedule = new ReportSchedule
            {
                Id = policy.Id.ToString(),
                TemplateId = policy.SharedPolicyTemplateId,
                CreatedBy = policy.CreatedBy,
                CreationDate = policy.CreationDate.ToUniversalTime(),
                ModifiedBy = policy.ModifiedBy,
                ModifiedDate = policy.ModifiedDate.ToUniversalTime(),
                Distribution = policy.Distribution,
                Enabled = policy.Schedule.IfNotNull(x => x.Enabled),
                Name = policy.Name,
                ReportId = policy.TargetId
            };

            // The as cast yields null when the converted job is not an Implementation.Job, so such
            // a job contributes no tasks.
            var job = policy.JournalEntry.IfNotNull(e => e.Job).FromDataContract().IfNotNull(j => j as Implementation.Job);

            var renderTask = job.IfNotNull(j => j.Tasks.OfType<RenderReportTask>().FirstOrDefault());
            // Render is handled before print, so when a job holds both, ReportId and
            // DocumentFormat come from the render task while ReportParameters and ScheduleType are
            // overwritten by the print task.
            if (renderTask != null)
            {
                schedule.ReportId = renderTask.ReportId;
                // Because of the ?? fallback, a task without parameters yields an empty array
                // rather than null.
                schedule.ReportParameters = renderTask.Parameters.IfNotNull(ps => ps.Select(p => new ReportParameter
                    {
                        Name = p.Name,
                        Values = p.Values,
                        Domain = p.Domain
                    }).ToArray()) ?? new ReportParameter[0];
                schedule.DocumentFormat = renderTask.Extension;
                schedule.ScheduleType = ScheduleType.Generation;
            }
            var printTask = job.IfNotNull(j => j.Tasks.OfType<PrintReportTask>().FirstOrDefault());
            if (printTask != null)
            {
                schedule.ReportParameters = printTask.Parameters.IfNotNull(ps => ps.Select(p => new ReportParameter
                    {
                        Name = p.Name,
                        Values = p.Values,
                        Domain = p.Domain
                    }).ToArray()) ?? new ReportParameter[0];
                schedule.PrinterOptions = printTask.PrinterOptions;
                schedule.ScheduleType = ScheduleType.Print;
            }

            return schedule;
        }
        #endregion

        #region Export to ScheduleInfo Transition
        /// <summary>
        /// The entry itself must not be null; its JournalEntry may be, in which case no task is
        /// found, DocumentFormat stays null, ScheduleType falls to Print and no result fields are
        /// filled.
        /// </summary>
        public static ScheduleHistoryItem ToHistoryItem(this PolicyHistoryEntry entry)
        {
            ITaskDefinition task = null;
            if (entry.JournalEntry != null)
            {
                // For example, an accession code ending in -sendemail takes the first
                // ExportDocumentTask; any other code, including an empty one, takes the first
                // ReportTask.
                if (!string.IsNullOrEmpty(entry.JournalEntry.AccessionCode) && entry.JournalEntry.AccessionCode.EndsWith(sendEmail)) //  that is export and send for email
                {
                    task = entry.JournalEntry.Job.FromDataContract().IfNotNull(j => j as Implementation.Job)
                       .IfNotNull(j => j.Tasks.OfType<ExportDocumentTask>().FirstOrDefault());                
                }
                else
                {
                    task = entry.JournalEntry.Job.FromDataContract().IfNotNull(j => j as Implementation.Job)
                       .IfNotNull(j => j.Tasks.OfType<ReportTask>().FirstOrDefault());   
                }
            }

            #region File Format
            string docFormat = null;

            RenderReportTask renderReport = task as RenderReportTask;
            if (renderReport != null) { docFormat = renderReport.Extension; }

            ExportDocumentTask exportDoc = task as ExportDocumentTask;
            if (exportDoc != null) { docFormat = exportDoc.Extension; }
            #endregion

            // ScheduleType is Generation only for a render or export task; any other ReportTask,
            // or no task at all, gives Print.
            var item = new ScheduleHistoryItem
            {
                ScheduleId = entry.PolicyId.ToString(),
                ScheduleName = entry.PolicyName,
                ReportId = entry.TargetId,
                IsExpired = entry.IsExpired,
                Status = entry.JournalEntry.IfNotNull(e => e.Status).ToString(),
                ScheduledTime = entry.JournalEntry.IfNotNull(e => e.ScheduledTime).ToUniversalTime(),
                DocumentFormat = docFormat,
                ScheduleType = (task is RenderReportTask || task is ExportDocumentTask) ? ScheduleType.Generation : ScheduleType.Print
            };

            #region Task Results
            // The Details bytes are deserialized once and then tested against three result types
            // independently, so a single result can fill more than one group below.
            ITaskResult taskResult = entry.JournalEntry != null ? entry.JournalEntry.Details.FromBinaryData<ITaskResult>() : null;
            Implementation.TaskResult result = taskResult as Implementation.TaskResult;
            // The link joins the configured base and PrimaryUrl with a slash; base B and url P
            // give B/P.
            if (result != null) item.DocumentLink = string.Format("{0}/{1}", ResourceUrlBuilder.GetTemporaryResourceUrl(), result.PrimaryUrl);

            Implementation.TaskFault fault = taskResult as Implementation.TaskFault;
            if (fault != null)
            {
                item.ErrorMessage = fault.Message;
                item.ErrorData = fault.ErrorData.IfNotNull(d => d);
                item.ErrorCode = fault.ErrorCode.IfNotNull(d => d); 
            }

            ReportTaskResult reportResult = taskResult as ReportTaskResult;
            if (reportResult != null)
            {
                item.ReportName = reportResult.ReportName;
                item.SnapshotId = reportResult.SnapshotId;
                // Status is compared by enum name. The flag is true only for a Success entry whose
                // result reports Distributed as false; a null Distributed gives false.
                item.DistributionIsSkipped = item.Status == JournalEntryStatus.Success.ToString() && reportResult.Distributed.HasValue && !reportResult.Distributed.Value;

                if (reportResult.Parameters != null)
                {
                    item.ReportParameters = reportResult.Parameters.ToArray();
                }
            }
            #endregion

            item.JobRequestId = entry.JournalEntry.IfNotNull(c => c.Id);

            return item;
        }
        #endregion
    }

    internal static class ResourceUrlBuilder
    {
        internal static string GetTemporaryResourceUrl()
        {
            // Read on every call; a missing key gives null, which string.Format renders as empty,
            // so the link then starts with a slash.
            return System.Configuration.ConfigurationManager.AppSettings["TemporaryResourceUrl"];
        }
    }
}
