/*
 * Maps a Policy to a ReportSchedule for schedule listings and a PolicyHistoryEntry to a
 * ScheduleHistoryItem for run history. Each method rebuilds an Implementation.Job from the wire
 * Job via JournalContractExtension.FromDataContract and reads only the first task of the type it
 * needs. ToHistoryItem also turns the entry's Details bytes into an ITaskResult and copies link,
 * fault and report fields from the matching result types, using ResourceUrlBuilder for the link
 * base.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Extensions;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Remoting.Controller
{
    public static class ConvertPolicy
    {
        /// <summary>
        /// A null policy gives null. Identity, audit and distribution fields are copied over with
        /// dates converted to UTC, and ReportId starts as the policy's TargetId until a render task
        /// replaces it.
        /// </summary>
        public static ReportSchedule ToReportSchedule(this Policy policy)
        {
            if (policy == null)
            {
                return null;
            }

            var reportSchedule = new ReportSchedule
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

            // The as cast yields null for a converted job of another type, so such a job
            // contributes no tasks.
            Implementation.Job job = JournalContractExtension.FromDataContract(policy.JournalEntry.IfNotNull(e => e.Job)).IfNotNull(j => j as Implementation.Job);

            RenderReportTask renderTask =
                job.IfNotNull(j => j.Tasks.OfType<RenderReportTask>().FirstOrDefault());
            // Render runs first and print second: with both tasks present, ReportId and
            // DocumentFormat stay from the render task, while ReportParameters and ScheduleType
            // (Print) come from the print task.
            if (renderTask != null)
            {
                reportSchedule.ReportId = renderTask.ReportId;
                // The ?? fallback guarantees an array even when the task has no parameters.
                reportSchedule.ReportParameters =
                    renderTask.Parameters.IfNotNull(ps => ps.Select(p => new ReportParameter { Name = p.Name, Values = p.Values, Domain = p.Domain }).ToArray()) ?? new ReportParameter[0];
                reportSchedule.DocumentFormat = renderTask.Extension;
                reportSchedule.ScheduleType = ScheduleType.Render;
            }

            PrintReportTask printTask =
                job.IfNotNull(j => j.Tasks.OfType<PrintReportTask>().FirstOrDefault());
            if (printTask != null)
            {
                reportSchedule.ReportParameters =
                    printTask.Parameters.IfNotNull(ps => ps.Select(p => new ReportParameter { Name = p.Name, Values = p.Values, Domain = p.Domain }).ToArray()) ?? new ReportParameter[0];
                reportSchedule.PrinterOptions = printTask.PrinterOptions;
                reportSchedule.ScheduleType = ScheduleType.Print;
            }

            return reportSchedule;
        }

        /// <summary>
        /// Suffix marking accession codes whose jobs are searched for an ExportDocumentTask.
        /// </summary>
        private const string sendEmail = "-sendemail";

        public static ScheduleHistoryItem ToHistoryItem(this PolicyHistoryEntry entry)
        {

            ITaskDefinition task = null;
            // Without a journal entry the task stays null, so DocumentFormat is null and
            // ScheduleType falls to Print.
            if (entry.JournalEntry != null)
            {
                // For example, a code ending in -sendemail uses the first ExportDocumentTask; an
                // empty or any other code uses the first ReportTask.
                if (!string.IsNullOrEmpty(entry.JournalEntry.AccessionCode) && entry.JournalEntry.AccessionCode.EndsWith(sendEmail))
                {
                    task = JournalContractExtension.FromDataContract(entry.JournalEntry.Job)
                        .IfNotNull(j => j as Implementation.Job).IfNotNull(j => j.Tasks.OfType<ExportDocumentTask>().FirstOrDefault());
                }
                else
                {
                    task = JournalContractExtension.FromDataContract(entry.JournalEntry.Job)
                        .IfNotNull(j => j as Implementation.Job).IfNotNull(j => j.Tasks.OfType<ReportTask>().FirstOrDefault());
                }
            }

            string docFormat = null;

            // Only render and export tasks supply a format; any other ReportTask leaves it null.
            var renderTask = task as RenderReportTask;
            if (renderTask != null)
            {
                docFormat = renderTask.Extension;
            }

            var exportTask = task as ExportDocumentTask;
            if (exportTask != null)
            {
                docFormat = exportTask.Extension;
            }

            // Status is stored as the enum's name, which the DistributionIsSkipped check below
            // compares against.
            var result = new ScheduleHistoryItem
            {
                ScheduleId = entry.PolicyId.ToString(),
                ScheduleName = entry.PolicyName,
                ReportId = entry.TargetId,
                IsExpired = entry.IsExpired,
                Status = entry.JournalEntry.IfNotNull(e => e.Status).ToString(),
                ScheduledTime = entry.JournalEntry.IfNotNull(e => e.ScheduledTime).ToUniversalTime(),
                DocumentFormat = docFormat,
                ScheduleType = task is RenderReportTask || task is ExportDocumentTask ? ScheduleType.Render: ScheduleType.Print
            };

            // The result types are checked independently, so one deserialized result can fill the
            // link, fault and report groups alike.
            ITaskResult taskResult = entry.JournalEntry.IfNotNull(e => e.Details.FromBinaryData<ITaskResult>());

            Implementation.TaskResult tr = taskResult as Implementation.TaskResult;
            if (tr != null)
            {
                // The link is the configured temporary base, a slash, then PrimaryUrl.
                result.DocumentLink = string.Format("{0}/{1}", ResourceUrlBuilder.GetTemporaryResourceUrl(), tr.PrimaryUrl);
            }

            Implementation.TaskFault errorResult = taskResult as Implementation.TaskFault;
            if (errorResult != null)
            {
                result.ErrorMessage = errorResult.Message;
                result.ErrorData = errorResult.IfNotNull(d => d.ErrorData);
                result.ErrorCode = errorResult.IfNotNull(d => d.ErrorCode);
            }

            ReportTaskResult reportResult = taskResult as ReportTaskResult;
            if (reportResult != null)
            {
                result.ReportName = reportResult.ReportName;
                result.SnapshotId = reportResult.SnapshotId;
                // Because && binds tighter than ?:, the value is !Distributed only for a Completed
                // entry with Distributed set; Completed with Distributed false gives true, while
                // any other status or a null Distributed gives false.
                result.DistributionIsSkipped = result.Status == JournalEntryStatus.Completed.ToString() && reportResult.Distributed.HasValue
                                                            ? !reportResult.Distributed.Value : false;

                if (reportResult.Parameters != null)
                {
                    result.ReportParameters = reportResult.Parameters.ToArray();
                }
            }

            result.JobRequestId = entry.JournalEntry.IfNotNull(c => c.Id);
            return result;
        }


    }
}
