/*
 * Puts job requests in a persistent store, reports their journal status, and cancels them. Enqueue
 * settles an accession code, finds or creates the Job with its Tasks, reuses or creates a JobEntry
 * with one TaskEntry per Task, and always adds a new JobRequest. Select and
 * WatchJournalEntryStatus read from the JobRequest set, and the watcher keeps an event handler on
 * the data source until disposed. Dequeue cancels a request first and then cascades to its entry
 * and task entries.
 */
namespace QuaveRen.Server.Controller.Journal
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Security.Cryptography;
    using System.Text;

    using QuaveRen.Server.Controller.Data;
    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Journal;
    using QuaveRen.Server.Scheduling;
    using QuaveRen.Server.Security;

    internal class JobQueue : IJobQueue, IJournal, IJournalWatcher
    {
        /// <summary>
        /// Store for jobs, tasks, entries and requests; every read, write and change notification
        /// goes through it.
        /// </summary>
        private readonly IDataSource _source;
        /// <summary>
        /// Used to wrap non-persistent journal queries, to build persistent jobs, and to look up
        /// target policies for reuse checks.
        /// </summary>
        private readonly IScheduler _scheduler;

        #region Constructors

        public JobQueue(IDataSource source, IScheduler scheduler)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (scheduler == null) throw new ArgumentNullException("scheduler");

            _source = source;
            _scheduler = scheduler;
        }

        #endregion

        #region IJournal

        /// <summary>
        /// A query that already targets JobRequest rows runs as is; any other is wrapped in a
        /// JobRequestQuery so it can run against the JobRequest set.
        /// </summary>
        public TResult Select<TResult>(IQuery<IJournalEntry, TResult> query)
        {
            var persistentQuery = query as IPersistentQuery<JobRequest, TResult>
                ?? new JobRequestQuery<TResult>(query, _scheduler);
            return Query(persistentQuery.Execute);
        }

        #endregion

        #region IJobQueue

        /// <summary>
        /// Returns the id of the new JobRequest, not of the JobEntry, and sets accessionCode to the
        /// code the job was filed under.
        /// </summary>
        public Guid Enqueue(IJobEntry entry, out string accessionCode)
        {
            accessionCode = entry.AccessionCode;
            var persistentJob = entry as IPersistentJob ?? PersistentJob.Create(entry, _scheduler);
            string accessionString;
            string accessionHash;
            // A caller-supplied code is itself hashed and later stored as the accession string if
            // a new Job is created.
            if (!string.IsNullOrEmpty(accessionCode))
            {
                accessionString = accessionCode;
                accessionHash = ComputeHash(accessionString);
            }
            else
            {
                // Without a code, the job's accession string identifies it, and an existing Job
                // with the same hash and string lends its code, so identical jobs share one Job
                // row.
                accessionString = persistentJob.GetAccessionString();
                accessionHash = ComputeHash(accessionString);
                accessionCode = _source.Query<Job, string>(
                    jobs => jobs
                        .Where(x => x.AccessionHash == accessionHash && x.AccessionString == accessionString)
                        .Select(x => x.AccessionCode)
                        .FirstOrDefault());
            }

            // Reached when no code was given and no match was found, or the match had an empty
            // code.
            if (string.IsNullOrEmpty(accessionCode))
            {
                accessionCode = Guid.NewGuid().ToString();
            }

            // Copied to a local because the out parameter cannot be captured by the lambda below.
            var code = accessionCode;
            var id = Guid.NewGuid();
            JobEntry jobEntry = null;
            // The lookup, inserts and request creation all happen inside one Chain callback on the
            // source.
            _source.Chain(
                source =>
                    {
                        Task[] tasks;
                        var job = source.Query<Job, Job>(
                            jobs => jobs.FirstOrDefault(x => x.AccessionCode == code));
                        if (job != null)
                        {
                            // Tasks are loaded explicitly so the array below holds every task of
                            // an existing job.
                            if (!job.Tasks.IsLoaded)
                            {
                                job.Tasks.Load();
                            }

                            tasks = job.Tasks.ToArray();
                            switch (entry.MergePolicy)
                            {
                                // With None, jobEntry stays null, so a fresh entry is always
                                // created below.
                                case MergePolicy.None:
                                    break;
                                case MergePolicy.Skip:
                                    if (!job.JobEntries.IsLoaded)
                                    {
                                        job.JobEntries.Load();
                                    }
                                    // ReSharper disable once AccessToModifiedClosure
                                    jobEntry = (from x in job.JobEntries.Where(x => x.ScheduledTime <= entry.ScheduledTime)
                                                where
                                                    x.JobEntryStatus == (byte)JobEntryStatus.Queued || x.JobEntryStatus == (byte)JobEntryStatus.Started ||
                                                    x.JobEntryStatus == (byte)JobEntryStatus.Executing ||
                                                    x.JobEntryStatus == (byte)JobEntryStatus.Overriden
                                                orderby x.ScheduledTime descending
                                                select x).FirstOrDefault();
                                    // Reuse is refused when the report's target policy is missing
                                    // or changed after the reused entry's scheduled time.
                                    if (jobEntry != null && !IsReuseAllowed(persistentJob, jobEntry.ScheduledTime))
                                    {
                                        // Policy was modified since entry was created
                                        jobEntry = null;
                                    }
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                        else
                        {
                            // First sight of this accession code: the Job and one Task per
                            // definition item are inserted before any entry refers to them.
                            var data = persistentJob.GetData();
                            job = new Job
                            {
                                AccessionCode = code,
                                AccessionHash = accessionHash,
                                AccessionString = accessionString,
                                Data = data
                            };
                            tasks = persistentJob.GetDefinition().Select(x => new Task
                            {
                                Job = job,
                                Data = x.GetData()
                            }).ToArray();
                            source.Insert(job);
                            source.Insert(tasks);
                        }

                        if (jobEntry == null)
                        {
                            // A new entry starts Queued, and each of its task entries starts
                            // Pending.
                            jobEntry = new JobEntry
                            {
                                Id = Guid.NewGuid(),
                                Job = job,
                                Priority = Convert(entry.Priority),
                                Status = JobEntryStatus.Queued,
                                ScheduledTime = entry.ScheduledTime
                            };

                            var taskEntries = tasks.Select(x => new TaskEntry
                            {
                                Id = Guid.NewGuid(),
                                Task = x,
                                JobEntry = jobEntry,
                                Status = TaskEntryStatus.Pending
                            }).ToArray();
                            source.Insert(jobEntry);
                            source.Insert(taskEntries);
                        }

                        // Each call adds exactly one request, so several requests can point to one
                        // shared JobEntry.
                        source.Insert(
                            new JobRequest
                            {
                                Id = id,
                                JobEntry = jobEntry,
                                Status = JobRequestStatus.Queued
                            });
                    });

            return id;
        }

        /// <summary>
        /// Maps each journal priority to the data priority of the same name; any other value
        /// throws.
        /// </summary>
        private static QuaveRen.Server.Controller.Data.JobEntryPriority Convert(QuaveRen.Server.Journal.JobEntryPriority priority)
        {
            switch (priority)
            {
                case QuaveRen.Server.Journal.JobEntryPriority.Low:
                    return QuaveRen.Server.Controller.Data.JobEntryPriority.Low;
                case QuaveRen.Server.Journal.JobEntryPriority.Normal:
                    return QuaveRen.Server.Controller.Data.JobEntryPriority.Normal;
                case QuaveRen.Server.Journal.JobEntryPriority.High:
                    return QuaveRen.Server.Controller.Data.JobEntryPriority.High;
                case QuaveRen.Server.Journal.JobEntryPriority.Immediate:
                    return QuaveRen.Server.Controller.Data.JobEntryPriority.Immediate;
                default:
                    throw new ArgumentOutOfRangeException("priority");
            }
        }

        private static string ComputeHash(string accessionString)
        {
            // Each digest byte becomes two lowercase hex digits, so a 16-byte digest yields a
            // 32-character string.
            var hash = HashCalculator.ComputeMD5(new MemoryStream(Encoding.Default.GetBytes(accessionString)));
            var hashString = new StringBuilder();
            foreach (var item in hash)
            {
                hashString.Append(item.ToString("x2"));
            }
            return hashString.ToString();
        }

        /// <summary>
        /// Jobs without a ReportTask in their definition may always be reused.
        /// </summary>
        private bool IsReuseAllowed(IPersistentJob persistentJob, DateTime origin)
        {
            var report = persistentJob.GetDefinition()
                .Select(x => x.Definition)
                .OfType<ReportTask>()
                .Select(x => x.ReportId)
                .FirstOrDefault();
            if (report != null)
            {
                // Keeps the part before the first dot, so "Sales.v2" becomes "Sales".
                report = report.Split('.')[0]; // Remove tag
                // Only a policy with no Schedule counts as the target policy for this check.
                var targetPolicy = _scheduler
                    .Select(new TargetPolicyQuery(report))
                    .FirstOrDefault(x => x.Schedule == null);
                if (targetPolicy == null || targetPolicy.ModifiedDate > origin)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Combines request and entry status into one journal status. A cancelled request is
        /// Cancelled whatever its entry shows; a queued request follows its entry, with Started
        /// shown as Queued and Cancelled or Overriden shown as Executing while the entry winds
        /// down. Unknown values throw.
        /// </summary>
        internal static JournalEntryStatus Convert(byte requestStatus, byte entryStatus)
        {
            switch ((JobRequestStatus)requestStatus)
            {
                case JobRequestStatus.Queued:
                    switch ((JobEntryStatus)entryStatus)
                    {
                        case JobEntryStatus.Queued:
                            return JournalEntryStatus.Queued;
                        case JobEntryStatus.Started:
                            return JournalEntryStatus.Queued;
                        case JobEntryStatus.Executing:
                            return JournalEntryStatus.Executing;
                        case JobEntryStatus.Cancelled:
                            return JournalEntryStatus.Executing;
                        case JobEntryStatus.Overriden:
                            return JournalEntryStatus.Executing;
                        case JobEntryStatus.Committed:
                            return JournalEntryStatus.Committed;
                        case JobEntryStatus.AbortedCancelled:
                            return JournalEntryStatus.Cancelled;
                        case JobEntryStatus.AbortedFailed:
                            return JournalEntryStatus.Failed;
                        default:
                            throw new ArgumentOutOfRangeException("entryStatus");
                    }
                case JobRequestStatus.Cancelled:
                    return JournalEntryStatus.Cancelled;
            }
            throw new ArgumentOutOfRangeException("requestStatus");
        }

        public IDisposable WatchJournalEntryStatus(Guid jobRequestId, Action<JournalEntryStatus> action)
        {
            // Reads the entry id and both statuses in one query, so the caller gets a status
            // before any change arrives.
            var result = Query(
                requests => requests
                    .Where(jobRequest => jobRequest.Id == jobRequestId)
                    .Select(jobRequest => new { JobEntryId = jobRequest.JobEntry.Id, jobRequest.JobRequestStatus, jobRequest.JobEntry.JobEntryStatus })
                    .FirstOrDefault());

            // An unknown request id yields null rather than a disposable, so callers must check
            // before disposing.
            if (result == null)
                return null;

            action(Convert(result.JobRequestStatus, result.JobEntryStatus));

            // Declared as null first so the lambda can refer to itself when it unregisters.
            Action<DataSourceOperation, JobEntry> handler = null;
            handler = (operation, entry) =>
                               {
                                   // A deleted entry will send no more updates, so the handler
                                   // removes itself without calling the action.
                                   if (operation == DataSourceOperation.Delete)
                                   {
                                       _source.RemoveEventHandler(handler);
                                   }
                                   else
                                   {
                                       // The event carries only the entry, so the request status
                                       // is read again to combine the two.
                                       var jobRequestStatus = _source.Query<JobRequest, byte>(
                                           requests => requests
                                                           .Where(request => request.Id == jobRequestId)
                                                           .Select(request => request.JobRequestStatus)
                                                           .FirstOrDefault());
                                       action(Convert(jobRequestStatus, entry.JobEntryStatus));
                                   }
                               };

            // The filter passes only updates and deletes of the watched JobEntry; changes to other
            // entries never reach the handler.
            _source.AddEventHandler(
                (x, y) => (x == DataSourceOperation.Update || x == DataSourceOperation.Delete) && y.Id == result.JobEntryId,
                handler);

            // Disposing unregisters the handler and stops further callbacks.
            return new DisposeHelper(() => _source.RemoveEventHandler(handler));
        }

        public void Dequeue(Guid id)
        {
            _source.Chain(
                source =>
                    {
                        // The request must be cancelled before the checks below, because they need
                        // every request of the entry cancelled, this one included.
                        source.Update(
                            (Expression<Func<JobRequest, bool>>)(x => x.Id == id),
                            x => x.Status = JobRequestStatus.Cancelled);
                        // Looks up the entry behind the request so the next two updates act on
                        // that entry only.
                        var jobEntryId = source.Query<JobRequest, Guid>(requests => requests.Where(x => x.Id == id).Select(x => x.JobEntry.Id).FirstOrDefault());
                        // A shared entry stays active while any other request for it is still not
                        // cancelled.
                        source.Update(
                            (Expression<Func<JobEntry, bool>>)
                            (x => x.Id == jobEntryId && x.JobRequests.All(y => y.JobRequestStatus == (byte)JobRequestStatus.Cancelled)),
                            x => x.Status = JobEntryStatus.Cancelled);
                        // Task entries already Committed, AbortedCancelled or AbortedFailed keep
                        // their status; the rest become Aborted under the same all-cancelled rule.
                        source.Update(
                            (Expression<Func<TaskEntry, bool>>)
                            (x =>
                             x.JobEntry.Id == jobEntryId && x.JobEntry.JobRequests.All(y => y.JobRequestStatus == (byte)JobRequestStatus.Cancelled) &&
                             (int)x.TaskEntryStatus != (int)TaskEntryStatus.Committed && (int)x.TaskEntryStatus != (int)TaskEntryStatus.AbortedCancelled &&
                             (int)x.TaskEntryStatus != (int)TaskEntryStatus.AbortedFailed),
                            x => x.Status = TaskEntryStatus.Aborted);
                    });
        }

        /// <summary>
        /// Runs a query over the JobRequest set of the source and returns its result.
        /// </summary>
        private TResult Query<TResult>(Func<IQueryable<JobRequest>, TResult> query)
        {
            return _source.Query(query);
        }

        #endregion

        #region DisposeHelper

        /// <summary>
        /// Runs the given action on Dispose; WatchJournalEntryStatus uses it to unregister its
        /// handler.
        /// </summary>
        private class DisposeHelper : IDisposable
        {
            private readonly Action _disposeAction;

            public DisposeHelper(Action disposeAction)
            {
                _disposeAction = disposeAction;
            }

            public void Dispose()
            {
                _disposeAction();
            }
        }

        #endregion
    }
}
