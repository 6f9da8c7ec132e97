/*
 * Persists job requests into a store of jobs, job entries and tasks, and reports their status.
 * Enqueue resolves an accession code and finds or creates the Job and its Tasks. It then reuses or
 * creates a queued JobEntry with one TaskEntry per task, and always adds a new JobRequest whose id
 * is returned. Dequeue cancels one request, but cancels the shared entry and aborts its task
 * entries only once every request on that entry is cancelled. Select and the watcher read through
 * the same data source and map the pair of request and entry status bytes to a journal status,
 * while the scheduler is used both to wrap queries and to check report policies before reuse.
 */
using System;
using System.Linq;
using QuaveRen.Server.Security;

using IPolicyScheduler = QuaveRen.Server.Scheduling.IScheduler;
using Policy = QuaveRen.Server.Scheduling.IPolicy;
using ReportTask = QuaveRen.Server.Implementation.ReportTask;
using TargetPolicyQuery = QuaveRen.Server.Implementation.TargetPolicyQuery;

namespace QuaveRen.Server.Controller.Journal
{
    using Journal = QuaveRen.Server.Journal;

    /// <summary>
    /// Implements <see cref="Journal.IJobQueue"/>
    /// </summary>
    internal class JobQueue : Journal.IJobQueue, Journal.IJournal, Journal.IJournalWatcher
    {
        /// <summary>
        /// Job queue data source
        /// </summary>
        private readonly Data.IDataSource _source;

        /// <summary>
        /// Policy scheduler
        /// </summary>
        private readonly IPolicyScheduler _scheduler;

        /// <summary>
        /// Both dependencies are required; a null for either throws before any field is set.
        /// </summary>
        public JobQueue(Data.IDataSource source, IPolicyScheduler scheduler)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (scheduler == null)
                throw new ArgumentNullException("scheduler");

            _source = source;
            _scheduler = scheduler;
        }

        #region IJobQueue

        /// <summary>
        /// <see cref="IQuery{TSource, TResult}.Select{TResult}(IQuery{TSource, TResult})"/>
        /// </summary>
        public TResult Select<TResult>(IQuery<Journal.IJournalEntry, TResult> query)
        {
            // check persistent query first
            var persistent = (query as Data.IPersistentQuery<Data.JobRequest, TResult>)
                ?? new JobRequestQuery<TResult>(query, _scheduler);
            // A query that is already a persistent query over job requests runs as is; any other
            // journal query is wrapped in a JobRequestQuery built with the scheduler. Either way
            // it executes against the job request set through Query.
            return Query(persistent.Execute);
        }

        // enqeue persistent job
        public Guid Enqueue(Journal.IJobEntry entry, out string accessionCode)
        {
            // init parameters
            string accessionHash;
            string accessionString;
            // The accession code is resolved in three steps: the entry's own code if it is
            // non-empty, else the code of an existing job with the same accession string, else a
            // fresh GUID string. The out parameter reports whichever was used.
            accessionCode = entry.AccessionCode;
            // An entry that is already an IPersistentJob is used directly; otherwise one is built
            // from the entry and the scheduler. It supplies the accession string, the job data and
            // the task definitions used below.
            var persistentJob = entry as IPersistentJob ?? PersistentJob.Create(entry, _scheduler);
            if (!string.IsNullOrEmpty(accessionCode))
            {
                // apply accession code from entry
                accessionString = accessionCode;
                // The hash is computed even when the code comes from the entry, because a newly
                // created job stores both the hash and the string.
                accessionHash = ComputeHash(accessionString);
            }
            else
            {
                // try to resolve accession code from the database
                accessionString = persistentJob.GetAccessionString();
                accessionHash = ComputeHash(accessionString);
                // Filtering on both the hash and the full string means two different strings that
                // share a hash never resolve to the same code. No match leaves the code null, and
                // the next check then replaces it.
                accessionCode = _source.Query<Data.Job, string>(jobs => jobs
                    .Where(x => x.AccessionHash == accessionHash && x.AccessionString == accessionString)
                    .Select(x => x.AccessionCode).FirstOrDefault());
            }
            if (string.IsNullOrEmpty(accessionCode))
            {
                // if accession code not resolved - create new one
                accessionCode = Guid.NewGuid().ToString();
            }
            // C# does not allow an out parameter to be captured by a lambda, so the Chain callback
            // uses this local copy instead.
            var code = accessionCode; // copy closure
            // The request id is fixed before the callback so it can be returned after the callback
            // has run.
            var result = Guid.NewGuid();

            // Assigned inside the callback to either a reused entry or a new one; the new
            // JobRequest then points at it.
            Data.JobEntry jobEntry = null;
            _source.Chain(source =>
            {
                // try to resolve job from the database by code
                Data.Job job = source.Query<Data.Job, Data.Job>(jobs => jobs.FirstOrDefault(x => x.AccessionCode == code));
                Data.Task[] tasks;
                if (job != null)
                {
                    // The existing tasks are loaded so that a new entry for an existing job gets
                    // task entries for those same tasks.
                    tasks = job.Tasks.ToArray();
                    // select pending job entry
                    switch (entry.MergePolicy)
                    {
                        // RequireNewEntry skips any lookup, which forces a fresh entry below.
                        case Journal.MergePolicy.RequireNewEntry:
                            jobEntry = null;
                            break;
                        case Journal.MergePolicy.AllowReuseEntry:
                            // Picks the latest live entry scheduled at or before the new entry's
                            // time. For example, with entries at 10:00 (Committed) and 11:00
                            // (Queued) and a request for 10:30, the 10:00 entry is chosen, because
                            // 11:00 is later than the requested time.
                            jobEntry = job.JobEntries
                                .Where(x => x.ScheduledTime <= entry.ScheduledTime)
                                .Where(x => x.JobEntryStatus == (byte)Data.JobEntryStatus.Queued ||
                                    x.JobEntryStatus == (byte)Data.JobEntryStatus.Started ||
                                    x.JobEntryStatus == (byte)Data.JobEntryStatus.Executing ||
                                    x.JobEntryStatus == (byte)Data.JobEntryStatus.Committed)
                                .OrderByDescending(x => x.ScheduledTime)
                                .FirstOrDefault();
                            // A candidate is dropped when the report policy check refuses reuse,
                            // which again leads to a new entry below.
                            if (jobEntry != null)
                            {
                                // check is policy exists with target current report and this report exists
                                if (!IsReuseAllowed(persistentJob, jobEntry.ScheduledTime))
                                {
                                    jobEntry = null;
                                }
                            }
                            break;
                        default:
                            // Any other merge policy value throws; on this path that happens
                            // before anything is inserted.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    // create new job
                    var data = persistentJob.GetData();
                    // A job is created only when no job with this code exists, and it carries the
                    // code, hash, string and the persistent job's data.
                    job = new Data.Job
                    {
                        AccessionCode = code,
                        AccessionHash = accessionHash,
                        AccessionString = accessionString,
                        Data = data,
                    };
                    // One Task row is built per definition from the persistent job, each linked
                    // back to the new job.
                    tasks = persistentJob.GetDefinition().Select(x => new Data.Task
                    {
                        Job = job,
                        Data = x.GetData(),
                    }).ToArray();
                    // insert job and tasks
                    source.Insert(job);
                    source.Insert(tasks);
                }

                // Reached for a new job, for RequireNewEntry, and when no reusable entry was found
                // or reuse was refused.
                if (jobEntry == null)
                {
                    // create new job entry
                    jobEntry = new Data.JobEntry
                    {
                        Id = Guid.NewGuid(),
                        Job = job,
                        Priority = Convert(entry.Priority),
                        Status = Data.JobEntryStatus.Queued,
                        ScheduledTime = entry.ScheduledTime,
                    };
                    // Every task gets a pending task entry under the new job entry, so tasks and
                    // task entries match one to one.
                    var taskEntries = tasks.Select(x => new Data.TaskEntry
                    {
                        Id = Guid.NewGuid(),
                        Task = x,
                        JobEntry = jobEntry,
                        Status = Data.TaskEntryStatus.Pending,
                    }).ToArray();
                    // Details are encoded from the id of the first task entry, with null as the
                    // second argument.
                    jobEntry.Details = Data.JobEntryDetails.GetBytes(taskEntries.Select(c => c.Id).FirstOrDefault(), null);
                    source.Insert(jobEntry);
                    source.Insert(taskEntries);
                }

                // Each call adds its own queued JobRequest, even when it shares a reused entry
                // with earlier requests; the returned id identifies this request, not the entry.
                source.Insert(new Data.JobRequest
                {
                    Id = result,
                    JobEntry = jobEntry,
                    Status = Data.JobRequestStatus.Queued,
                });
            });
            return result;
        }

        // dequeue persistent job
        public void Dequeue(Guid id)
        {
            // The request is cancelled first so that the All checks below already see it as
            // cancelled. If other requests on the same entry are still active, the entry and its
            // task entries are left unchanged. Otherwise task entries that are already Committed,
            // Restored or AbortedCancelled keep their status, and all others become Aborted.
            _source.Chain(source =>
            {
                // cancel job request
                source.Update<Data.JobRequest>(x => x.Id == id, x => x.Status = Data.JobRequestStatus.Cancelled);
                // The entry id is read after the update, through the request's link to its
                // JobEntry.
                var jobEntryId = source.Query<Data.JobRequest, Guid>(requests =>
                    requests.Where(x => x.Id == id).Select(x => x.JobEntry.Id).FirstOrDefault());
                // cancel job entry
                source.Update<Data.JobEntry>(x => x.Id == jobEntryId &&
                    x.JobRequests.All(y => y.JobRequestStatus == (byte)Data.JobRequestStatus.Cancelled),
                    x => x.Status = Data.JobEntryStatus.Cancelled);
                // abort task entries
                source.Update<Data.TaskEntry>(x => x.JobEntry.Id == jobEntryId &&
                    x.JobEntry.JobRequests.All(y => y.JobRequestStatus == (byte)Data.JobRequestStatus.Cancelled) &&
                    x.TaskEntryStatus != (byte)Data.TaskEntryStatus.Committed &&
                    x.TaskEntryStatus != (byte)Data.TaskEntryStatus.Restored &&
                    x.TaskEntryStatus != (byte)Data.TaskEntryStatus.AbortedCancelled,
                    x => x.Status = Data.TaskEntryStatus.Aborted);
            });
        }

        #endregion

        /// <summary>
        /// Convert value from one type to another
        /// </summary>
        private static Data.JobEntryPriority Convert(Journal.JobEntryPriority priority)
        {
            // Maps each journal priority to the data priority of the same name; values outside the
            // four named ones throw.
            switch (priority)
            {
                case Journal.JobEntryPriority.Low:
                    return Data.JobEntryPriority.Low;
                case Journal.JobEntryPriority.Normal:
                    return Data.JobEntryPriority.Normal;
                case Journal.JobEntryPriority.High:
                    return Data.JobEntryPriority.High;
                case Journal.JobEntryPriority.Immediate:
                    return Data.JobEntryPriority.Immediate;
                default:
                    throw new ArgumentOutOfRangeException("priority");
            }
        }

        /// <summary>
        /// Compute md5 hash as string
        /// </summary>
        /// <param name="accessionString">String to compute hash</param>
        /// <returns>md5 string hash</returns>
        private static string ComputeHash(string accessionString)
        {
            // The bytes come from Encoding.Default, so the hash depends on that encoding. The MD5
            // digest is then written as two lowercase hex digits per byte, so 16 bytes give a
            // 32-character string.
            var md5 = HashCalculator.ComputeMD5(new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(accessionString)));
            var sb = new System.Text.StringBuilder();
            foreach (byte t in md5)
            {
                sb.Append(t.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Check are job entry could be reused by job request.
        /// </summary>
        /// <param name="persistentJob"><see cref="IPersistentJob"/> instance</param>
        /// <param name="origin">Job entry origin time. If job entry time older then policies modified time reuse is not allowed</param>
        /// <returns>True if reuse is allowed, otherwise - false</returns>
        bool IsReuseAllowed(IPersistentJob persistentJob, DateTime origin)
        {
            // Only the first ReportTask among the definitions is considered, and a job with no
            // report task is always allowed reuse.
            var reportId = persistentJob.GetDefinition()
                .Select(x => x.Definition)
                .OfType<ReportTask>()
                .Select(x => x.ReportId)
                .FirstOrDefault();

            if (reportId != null)
            {
                // The id is cut at its first dot before the policy lookup; for example,
                // "sales.daily" becomes "sales".
                reportId = reportId.Split('.')[0];
                // locate target policy for permissions to the report
                var policy = _scheduler.Select(new TargetPolicyQuery(reportId))
                    .FirstOrDefault(x => x.Schedule == null && x.PolicyType != Server.Scheduling.PolicyType.Report);
                // if policy does not exist or is new
                if ((policy == null) || (policy.ModifiedDate > origin))
                {
                    // no target policy, or it was created or modified after the job entry was scheduled
                    return false;
                }
            }
            return true;
        }

        #region IJournalWatcher

        /// <summary>
        /// Convert status
        /// </summary>
        internal static Journal.JournalEntryStatus Convert(byte requestStatus, byte entryStatus)
        {
            // The request status takes precedence: a cancelled request reads as AbortedCancelled
            // whatever its entry shows, while a queued request takes its status from the entry.
            // Unknown bytes in either position throw.
            switch ((Data.JobRequestStatus)requestStatus)
            {
                case Data.JobRequestStatus.Queued:
                    switch ((Data.JobEntryStatus)entryStatus)
                    {
                        // Queued and Started entries both read as Waiting, while Executing,
                        // Cancelled and Overriden entries all read as Executing.
                        case Data.JobEntryStatus.Queued:
                        case Data.JobEntryStatus.Started:
                            return Journal.JournalEntryStatus.Waiting;
                        case Data.JobEntryStatus.Executing:
                        case Data.JobEntryStatus.Cancelled:
                        case Data.JobEntryStatus.Overriden:
                            return Journal.JournalEntryStatus.Executing;
                        case Data.JobEntryStatus.Committed:
                            return Journal.JournalEntryStatus.Committed;
                        case Data.JobEntryStatus.AbortedCancelled:
                            return Journal.JournalEntryStatus.AbortedCancelled;
                        case Data.JobEntryStatus.AbortedFailed:
                            return Journal.JournalEntryStatus.AbortedFailed;
                        default:
                            throw new ArgumentOutOfRangeException("entryStatus");
                    }
                case Data.JobRequestStatus.Cancelled:
                    return Journal.JournalEntryStatus.AbortedCancelled;
                default:
                    throw new ArgumentOutOfRangeException("requestStatus");
            }
        }

        /// <summary>
        /// <see cref="Journal.IJournalWatcher.WatchJournalEntryStatus"/>
        /// </summary>
        public IDisposable WatchJournalEntryStatus(Guid jobRequestId, Action<Journal.JournalEntryStatus> action)
        {
            // The request is read once to learn its entry id and current statuses. An unknown
            // request id returns null and registers no handler.
            var result = Query(requests => requests
                .Where(jobRequest => jobRequest.Id == jobRequestId)
                .Select(jobRequest => new { JobEntryId = jobRequest.JobEntry.Id, jobRequest.JobRequestStatus, jobRequest.JobEntry.JobEntryStatus })
                .FirstOrDefault());
            if (result == null)
                return null;

            // The caller receives the current status immediately, before any change event arrives.
            action(Convert(result.JobRequestStatus, result.JobEntryStatus));
            // Declared before it is assigned so the lambda can refer to itself when it
            // unregisters.
            Action<Data.DataSourceOperation, Data.JobEntry> handler = null;
            // The event supplies only the changed JobEntry, so the request status is read again on
            // each update before converting.
            handler = (operation, entry) =>
            {
                // When the watched entry is deleted, the handler unregisters itself and reports
                // nothing further.
                if (operation == Data.DataSourceOperation.Delete)
                {
                    _source.RemoveEventHandler(handler);
                    return;
                }
                var status = _source.Query<Data.JobRequest, byte>(requests => requests.Where(request => request.Id == jobRequestId)
                    .Select(request => request.JobRequestStatus).FirstOrDefault());
                action(Convert(status, entry.JobEntryStatus));
            };
            // Only updates and deletes of the one watched entry reach the handler.
            _source.AddEventHandler<Data.JobEntry>((x,y)=> (x == Data.DataSourceOperation.Update ||
                x == Data.DataSourceOperation.Delete) && y.Id == result.JobEntryId, handler);
            // Disposing removes the same handler instance that was registered above.
            return new DisposeHelper(() => _source.RemoveEventHandler(handler));
        }

        /// <summary>
        /// Provides helper function for IDisposable pattern
        /// </summary>
        class DisposeHelper : IDisposable
        {
            private readonly Action _disposeAction;

            public DisposeHelper(Action disposeAction)
            {
                _disposeAction = disposeAction;
            }

            /// <summary>
            /// Dispose simply runs the action that was passed to the constructor.
            /// </summary>
            public void Dispose()
            {
                _disposeAction();
            }
        }

        /// <summary>
        /// Runs a query over the job requests
        /// </summary>
        private TResult Query<TResult>(Func<System.Linq.IQueryable<Data.JobRequest>, TResult> query)
        {
            // Shared read path for Select and the watcher, always over the JobRequest set.
            return _source.Query<Data.JobRequest, TResult>(query);
        }
        #endregion
    }
}
