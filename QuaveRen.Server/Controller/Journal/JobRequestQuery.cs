using System;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using IPolicyScheduler = QuaveRen.Server.Scheduling.IScheduler;

namespace QuaveRen.Server.Controller.Journal
{
    using Journal = QuaveRen.Server.Journal;

    /// <summary>
    /// Answers the journal queries over the job requests: the status, result, fault, exception
    /// details or result address of a request's entry, and the job of an accession code.
    /// </summary>
    internal sealed class JobRequestQuery<TResult> : IPersistentQuery<JobRequest, TResult>
    {
        private readonly IQuery<Journal.IJournalEntry, TResult> _query;
        private readonly IPolicyScheduler _scheduler;

        public JobRequestQuery(IQuery<Journal.IJournalEntry, TResult> query, IPolicyScheduler scheduler)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (scheduler == null)
                throw new ArgumentNullException("scheduler");

            _query = query;
            _scheduler = scheduler;
        }

        public TResult Execute(IQueryable<JobRequest> source)
        {
            var jobQuery = _query as JournalEntryJobQuery;
            if (jobQuery != null)
            {
                var code = jobQuery.AccessionCode;
                var data = source.Where(x => x.JobEntry.Job.AccessionCode == code)
                    .Select(x => x.JobEntry.Job.Data).FirstOrDefault();
                // An unknown accession code gives null.
                return data == null ? default(TResult) : (TResult)PersistentJob.Create(code, data).GetDefinition().Key;
            }

            var id = GetRequestId();
            var request = source.Where(x => x.Id == id)
                .Select(x => new { x.JobRequestStatus, x.JobEntry.JobEntryStatus, x.JobEntry.Details, x.JobEntry.TaskEntries })
                .FirstOrDefault();
            // An unknown request gives the default value of the query's result.
            if (request == null)
                return default(TResult);

            if (_query is JournalEntryStatusQuery)
                return (TResult)(object)EndWithTasks(JobQueue.Convert(request.JobRequestStatus, request.JobEntryStatus),
                    request.TaskEntries.Select(x => x.Status).ToArray());

            // The entry's details name the task whose result stands for the entry; an entry whose
            // task completed with a primary address keeps only the address.
            var details = JobEntryDetails.FromBytes(request.Details);
            var result = details.IfNotNull(x => x.Result);
            if (result == null && details != null)
            {
                var taskId = details.TaskId;
                result = request.TaskEntries.Where(x => x.Id == taskId)
                    .Select(x => x.Details).FirstOrDefault()
                    .IfNotNull(x => x.FromBinaryData<ITaskResult>());
            }

            if (_query is JournalEntryResultQuery)
                return (TResult)result;
            if (_query is JournalEntryTaskFaultQuery)
                return (TResult)(object)(result as TaskFault);
            if (_query is JournalEntryDetailsQuery)
                return (TResult)(object)(result as TaskFault).IfNotNull(x => x.Details);
            if (_query is JournalEntryUriQuery)
                return (TResult)(object)((result as TaskResult).IfNotNull(x => x.PrimaryUrl)
                    ?? (details == null ? request.Details.IfNotNull(x => x.GetString()) : null));

            throw new NotSupportedException(string.Format("The journal does not answer {0}", _query.GetType().Name));
        }

        /// <summary>
        /// An entry commits once its tasks are taken (TaskEntryOperation: an accepted task ends its
        /// operation), so a taken or executing entry is done only when its tasks are: still
        /// executing while one of them runs, failed when one failed (no task is run again). A waiting
        /// entry fails too: the work distribution's fault may outrun its acceptance, which then
        /// finds the work gone (TeslaNbFacility.Enqueue) and leaves the entry started.
        /// </summary>
        private static Journal.JournalEntryStatus EndWithTasks(Journal.JournalEntryStatus status, TaskEntryStatus[] tasks)
        {
            var waiting = status == Journal.JournalEntryStatus.Waiting;
            if (!waiting && status != Journal.JournalEntryStatus.Committed && status != Journal.JournalEntryStatus.Executing)
                return status;
            if (tasks.Any(x => x == TaskEntryStatus.Pending || x == TaskEntryStatus.Executing || x == TaskEntryStatus.Reexecuting ||
                               x == TaskEntryStatus.Accepted || x == TaskEntryStatus.Reaccepted))
                return waiting ? status : Journal.JournalEntryStatus.Executing;
            if (tasks.Any(x => x == TaskEntryStatus.Failed || x == TaskEntryStatus.FailedOnFirstAttempt || x == TaskEntryStatus.Aborted))
                return Journal.JournalEntryStatus.AbortedFailed;
            return status;
        }

        private Guid GetRequestId()
        {
            var single = _query as SingleJournalEntryQuery<TResult>;
            if (single == null)
                throw new NotSupportedException(string.Format("The journal does not answer {0}", _query.GetType().Name));
            return single.Id;
        }
    }
}
