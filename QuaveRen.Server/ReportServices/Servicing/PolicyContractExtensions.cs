/*
 * Maps policy objects both ways between the controller's remoting types (Ctl) and the service
 * contracts, and recurrence sets between the controller and scheduling types. Going out,
 * ToContract turns a controller job back into render options by reading its first render task.
 * Coming in, FromContract builds a one-task job from the render options through CreateJob, stamped
 * with the user's context and tenant. Recurrence rules are copied field by field in both
 * directions, with Rules mapping whole arrays, and the two cache priority enums are matched by
 * member name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Policy;
using QuaveRen.Server.ReportServices.Security;
using Ctl = QuaveRen.Server.Remoting.Controller;
using Sch = QuaveRen.Server.Scheduling;
using JournalEntry = QuaveRen.Server.ReportServices.Contracts.Policy.JournalEntry;
using ContractExceptionDetail = QuaveRen.Server.ReportServices.Contracts.Errors.ExceptionDetail;

namespace QuaveRen.Server.ReportServices.Servicing
{
    /// <summary>
    /// Converts the policies of the designer service to and from the controller's policy
    /// contracts. A policy's job is one render task; the designer sees it as render options.
    /// </summary>
    internal static class PolicyContractExtensions
    {
        /// <summary>
        /// Each nested part (schedule, cache policy, journal entry) is null in the contract when it
        /// is null in the controller policy. The render options take their ReportType from the
        /// reportType argument, not from the stored task.
        /// </summary>
        public static Policy ToContract(this Ctl.Policy policy, ReportType reportType)
        {
            // A null Schedule.RecurrenceSet stays null through ToScheduling. A journal entry whose
            // job holds no render task gets a null Job.
            return new Policy
            {
                Id = policy.Id.ToString(),
                TargetId = policy.TargetId,
                ParentId = policy.ParentId,
                Name = policy.Name,
                CreationDate = policy.CreationDate,
                CreatedBy = policy.CreatedBy,
                ModifiedDate = policy.ModifiedDate,
                ModifiedBy = policy.ModifiedBy,
                Schedule = policy.Schedule == null ? null : new Sch.Schedule { Enabled = policy.Schedule.Enabled, RecurrenceSet = policy.Schedule.RecurrenceSet.ToScheduling() },
                Distribution = policy.Distribution,
                CachePolicy = policy.CachePolicy == null ? null : new Storage.CachePolicy
                {
                    Priority = ConvertEnum<Storage.CacheItemPriority>(policy.CachePolicy.Priority),
                    AbsoluteExpirationAppendage = policy.CachePolicy.AbsoluteExpirationAppendage,
                    SlidingExpiration = policy.CachePolicy.SlidingExpiration
                },
                JournalEntry = policy.JournalEntry == null ? null : new JournalEntryTemplate
                {
                    EntryPriority = policy.JournalEntry.Priority,
                    Job = policy.JournalEntry.Job.ToRenderOptions(reportType)
                },
                PolicyType = policy.PolicyType,
                SharedPolicyTemplateId = policy.SharedPolicyTemplateId
            };
        }

        /// <summary>
        /// The controller's form of the policy. The accession code names the policy's jobs; an
        /// empty one keeps the code the controller stored for the policy.
        /// </summary>
        public static Ctl.Policy FromContract(this Policy policy, UserInfo user, string accessionCode)
        {
            // An empty or null contract id becomes Guid.Empty; any other id must parse as a Guid,
            // or the Guid constructor throws FormatException. A journal entry without render
            // options gets default RenderOptions, so its job still carries one render task, whose
            // report id then falls back to the policy's TargetId.
            return new Ctl.Policy
            {
                Id = string.IsNullOrEmpty(policy.Id) ? Guid.Empty : new Guid(policy.Id),
                TargetId = policy.TargetId,
                ParentId = policy.ParentId,
                Name = policy.Name,
                CreationDate = policy.CreationDate,
                CreatedBy = policy.CreatedBy,
                ModifiedDate = policy.ModifiedDate,
                ModifiedBy = policy.ModifiedBy,
                Schedule = policy.Schedule == null ? null : new Ctl.Schedule { Enabled = policy.Schedule.Enabled, RecurrenceSet = policy.Schedule.RecurrenceSet.ToController() },
                Distribution = policy.Distribution,
                CachePolicy = policy.CachePolicy.ToController(),
                JournalEntry = policy.JournalEntry == null ? null : new Ctl.JournalEntryTemplate
                {
                    AccessionCode = accessionCode,
                    Priority = policy.JournalEntry.EntryPriority,
                    Job = CreateJob(policy.JournalEntry.Job ?? new RenderOptions(), policy.TargetId, user)
                },
                PolicyType = policy.PolicyType,
                SharedPolicyTemplateId = policy.SharedPolicyTemplateId
            };
        }

        public static PolicyHistoryEntry ToContract(this Ctl.PolicyHistoryEntry entry, ReportType reportType)
        {
            var journalEntry = entry.JournalEntry;
            // The entry's detail bytes are read back as a task result by ToDetails; null or empty
            // details give null Details.
            return new PolicyHistoryEntry
            {
                PolicyId = entry.PolicyId.ToString(),
                PolicyName = entry.PolicyName,
                TargetId = entry.TargetId,
                IsExpired = entry.IsExpired,
                JournalEntry = journalEntry == null ? null : new JournalEntry
                {
                    Id = journalEntry.Id.ToString(),
                    AccessionCode = journalEntry.AccessionCode,
                    EntryPriority = journalEntry.Priority,
                    EntryStatus = journalEntry.Status,
                    ScheduledTime = journalEntry.ScheduledTime,
                    Job = journalEntry.Job.ToRenderOptions(reportType),
                    Details = ToDetails(journalEntry.Details)
                }
            };
        }

        /// <summary>
        /// A null cache policy maps to null. The priority is matched by member name through
        /// ConvertEnum, so a Storage priority whose name has no member in the Caching enum makes
        /// Enum.Parse throw ArgumentException.
        /// </summary>
        public static Ctl.CachePolicy ToController(this Storage.CachePolicy cachePolicy)
        {
            return cachePolicy == null ? null : new Ctl.CachePolicy
            {
                Priority = ConvertEnum<Caching.CacheItemPriority>(cachePolicy.Priority),
                AbsoluteExpirationAppendage = cachePolicy.AbsoluteExpirationAppendage,
                SlidingExpiration = cachePolicy.SlidingExpiration
            };
        }

        /// <summary>A job of one render task of the report, rendered for the user's context.</summary>
        public static Ctl.Job CreateJob(RenderOptions options, string targetId, UserInfo user)
        {
            // The report id of the options wins; the policy's TargetId stands in only when it is
            // null, so an empty string is kept. The task is marked persistent and scheduled, and
            // takes the result URL template of ControllerServiceFacade.
            var task = new RenderReportTask
            {
                ReportId = options.ReportId ?? targetId,
                Name = options.Name,
                ReportType = options.ReportType.ToRendererType(),
                Extension = options.Extension,
                ExtensionSettings = options.ExtensionSettings,
                UrlTemplate = ControllerServiceFacade.ResultUrlTemplate,
                UserContext = user.UserContext,
                TenantCode = user.TenantCode,
                IsReportPersistent = true,
                FromSchedule = true
            };
            // Parameters are added only when the options list some; a null list leaves the task's
            // parameter collection as created.
            if (options.ReportParameters != null)
                task.Parameters.AddRange(options.ReportParameters.Convert());
            // Every job built here holds exactly one task. Its definition is the property form
            // given by GetProperties, which ToRenderOptions reads back with FromProperties.
            return new Ctl.Job { Tasks = new[] { new Ctl.Task { Definition = task.GetProperties() } } };
        }

        /// <summary>
        /// A null set maps to null. Dates are assigned as they are, and each rule array goes
        /// through Rules with the private rule converter.
        /// </summary>
        public static Ctl.RecurrenceSet ToController(this Sch.RecurrenceSet set)
        {
            return set == null ? null : new Ctl.RecurrenceSet
            {
                StartDate = set.StartDate,
                RecurrenceDates = set.RecurrenceDates,
                ExceptionDates = set.ExceptionDates,
                RecurrenceRules = Rules(set.RecurrenceRules, ToController),
                ExceptionRules = Rules(set.ExceptionRules, ToController)
            };
        }

        /// <summary>
        /// The reverse of the mapping above, used by ToContract for the policy's schedule.
        /// </summary>
        public static Sch.RecurrenceSet ToScheduling(this Ctl.RecurrenceSet set)
        {
            return set == null ? null : new Sch.RecurrenceSet
            {
                StartDate = set.StartDate,
                RecurrenceDates = set.RecurrenceDates,
                ExceptionDates = set.ExceptionDates,
                RecurrenceRules = Rules(set.RecurrenceRules, ToScheduling),
                ExceptionRules = Rules(set.ExceptionRules, ToScheduling)
            };
        }

        /// <summary>
        /// Only two termination kinds are carried over. A by-count or by-end-date termination
        /// becomes its controller counterpart with the same Value; any other termination, or none,
        /// becomes null.
        /// </summary>
        private static Ctl.RecurrenceRule ToController(Sch.RecurrenceRule rule)
        {
            var byCount = rule.Termination as Sch.TerminationByCount;
            var byEndDate = rule.Termination as Sch.TerminationByEndDate;
            // The cast to Ctl.Termination gives both branches of the conditional expression one
            // type.
            return new Ctl.RecurrenceRule
            {
                Frequency = rule.Frequency,
                Termination = byCount != null ? new Ctl.TerminationByCount { Value = byCount.Value }
                    : byEndDate != null ? (Ctl.Termination)new Ctl.TerminationByEndDate { Value = byEndDate.Value } : null,
                Interval = rule.Interval,
                StartDayOfWeek = rule.StartDayOfWeek,
                BySecondList = rule.BySecondList,
                ByMinuteList = rule.ByMinuteList,
                ByHourList = rule.ByHourList,
                ByDayList = rule.ByDayList,
                ByMonthDayList = rule.ByMonthDayList,
                ByYearDayList = rule.ByYearDayList,
                ByWeekList = rule.ByWeekList,
                ByMonthList = rule.ByMonthList,
                ByOccurrenceList = rule.ByOccurrenceList
            };
        }

        /// <summary>
        /// Mirrors the rule conversion above, from controller to scheduling types, with the same
        /// rule for terminations: by count or by end date survive, and anything else becomes null.
        /// </summary>
        private static Sch.RecurrenceRule ToScheduling(Ctl.RecurrenceRule rule)
        {
            var byCount = rule.Termination as Ctl.TerminationByCount;
            var byEndDate = rule.Termination as Ctl.TerminationByEndDate;
            return new Sch.RecurrenceRule
            {
                Frequency = rule.Frequency,
                Termination = byCount != null ? new Sch.TerminationByCount { Value = byCount.Value }
                    : byEndDate != null ? (Sch.Termination)new Sch.TerminationByEndDate { Value = byEndDate.Value } : null,
                Interval = rule.Interval,
                StartDayOfWeek = rule.StartDayOfWeek,
                BySecondList = rule.BySecondList,
                ByMinuteList = rule.ByMinuteList,
                ByHourList = rule.ByHourList,
                ByDayList = rule.ByDayList,
                ByMonthDayList = rule.ByMonthDayList,
                ByYearDayList = rule.ByYearDayList,
                ByWeekList = rule.ByWeekList,
                ByMonthList = rule.ByMonthList,
                ByOccurrenceList = rule.ByOccurrenceList
            };
        }

        /// <summary>
        /// A null array stays null rather than becoming empty, and an empty array gives an empty
        /// one. For example, two rules give a two-element array, converted in order.
        /// </summary>
        private static TTarget[] Rules<TSource, TTarget>(TSource[] rules, Func<TSource, TTarget> convert) =>
            rules == null ? null : rules.Select(convert).ToArray();

        /// <summary>The two cache priority enums number their members differently; they meet by name.</summary>
        private static T ConvertEnum<T>(Enum value) => (T)Enum.Parse(typeof(T), value.ToString());

        /// <summary>The render options of the job's first task; null when the job holds no render task.</summary>
        private static RenderOptions ToRenderOptions(this Ctl.Job job, ReportType reportType)
        {
            // A null job or a null task list yields no task. Each task's definition is read back
            // with FromProperties, and tasks with no definition are skipped. The first result that
            // is a RenderReportTask is taken, so tasks of other kinds before it are passed over.
            var task = job == null || job.Tasks == null ? null
                : job.Tasks.Select(x => x.Definition == null ? null : x.Definition.FromProperties()).OfType<RenderReportTask>().FirstOrDefault();
            if (task == null)
                return null;

            // ExtensionSettings are copied into a new dictionary, so later changes to the options'
            // dictionary do not reach the task's.
            return new RenderOptions
            {
                Extension = task.Extension,
                ExtensionSettings = task.ExtensionSettings == null ? null : new Dictionary<string, string>(task.ExtensionSettings),
                ReportParameters = task.Parameters.Convert().ToArray(),
                ReportId = task.ReportId,
                Name = task.Name,
                ReportType = reportType
            };
        }

        /// <summary>The details of a journal entry are the binary form of its task's result.</summary>
        private static JournalEntryDetails ToDetails(byte[] details)
        {
            // Null or empty details mean no result; any other bytes are read back as an
            // ITaskResult with FromBinaryData.
            var result = details == null || details.Length == 0 ? null : details.FromBinaryData<ITaskResult>();
            var taskResult = result as TaskResult;
            var fault = result as TaskFault;
            var renderResult = result as RenderTaskResult;
            // A result that is neither a TaskResult nor a TaskFault, or no result at all, yields
            // null details.
            if (taskResult == null && fault == null)
                return null;

            // PrimaryUrl comes only from a TaskResult, and ExceptionDetails only from a fault that
            // has details. ReportParameters come only from a RenderTaskResult with parameters.
            // Each missing part is null.
            return new JournalEntryDetails
            {
                PrimaryUrl = taskResult == null ? null : taskResult.PrimaryUrl,
                ExceptionDetails = fault == null || fault.Details == null ? null : new ContractExceptionDetail(fault.Details),
                ReportParameters = renderResult == null || renderResult.Parameters == null ? null : renderResult.Parameters.Convert().ToArray()
            };
        }
    }
}
