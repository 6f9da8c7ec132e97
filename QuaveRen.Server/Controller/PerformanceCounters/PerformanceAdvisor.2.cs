/*
 * Keeps Windows job and task statistics in step with the data source. At construction it opens the
 * counter sink, seeds it from a query of current jobs and tasks, and then subscribes to job
 * request inserts and to job and task updates. Each update handler looks up an id in a
 * lock-guarded map of QDesc entries. It reports to the sink the first time an id becomes active
 * and once more when that id finishes, passing the whole seconds elapsed since the entry was
 * created. If the counters can't be opened, a NullSink is used and no queries or subscriptions are
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
    internal class PerformanceAdvisor
    {
        private readonly IStatsSink _instance;
        /// <summary>
        /// Keyed by job ids and also by task ids. An entry is added when an id is first seen active
        /// and kept after it turns inactive, so later updates for the same id neither count it
        /// again nor report it again.
        /// </summary>
        private readonly IDictionary<Guid, QDesc> _jobs = new Dictionary<Guid, QDesc>();

        public PerformanceAdvisor(IDataSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            var successfullyInitialited = false;
            try
            {
                _instance = new WindowsPerformanceCounters();
                successfullyInitialited = true;
            }
            catch (Exception ex)
            {
                DiagContext.Controller.TraceWarning("Failed to initialize performance counters. Category might not be registered." +
                    "\\nError:{0}", ex.Message);
                _instance = new NullSink();
            }

            // Startup queries and handler registration happen only with real counters; with
            // NullSink the advisor stays passive.
            if (successfullyInitialited)
            {
                var jobs = 0;
                var taskCount = 0;
                
                // Query errors are swallowed so startup continues, and counts set before the
                // failure are kept: three queued jobs found followed by a failing task query gives
                // Init(0, 3, 0).
                try
                {
                    var jobIds = source.Query<JobEntry, Guid[]>(x => x.Where(IsJobQueuedOrActive()).Select(entry => entry.Id).Distinct().ToArray());
                    // The ids are distinct, so the indexer's Add meets no duplicate here. These
                    // entries take Added from now, so their in-queue time is measured from advisor
                    // start.
                    jobIds.ForEach(guid => this[guid] = new QDesc());
                    jobs = jobIds.Length;
                    taskCount = source.Query<TaskEntry, int>(x => x.Count(IsActiveTask()));
                }
                catch (Exception)
                {
                }
                // The request count starts at zero. Queued, started or executing jobs seed the
                // queue length, and started or reported tasks seed the active job count.
                _instance.Init(0, jobs, taskCount);
                
                // SafeHandler wraps each handler so an exception in the statistics code is logged
                // instead of propagating to whatever raised the data source event.
                source.AddEventHandler<JobRequest>((x, y) => x == DataSourceOperation.Insert,
                    (operation, request) => SafeHandler(operation, request, OnJobRequestInserted));
                source.AddEventHandler<JobEntry>((x, y) => x == DataSourceOperation.Update,
                    (operation, request) => SafeHandler(operation, request, OnJobEntryUpdated));
                source.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Update,
                    (operation, request) => SafeHandler(operation, request, OnTaskEntryUpdated));
            }
         }

        /// <summary>
        /// Reads return null for an unknown id. Writes use Add, which throws on an id already
        /// present; callers only set after a read returned null.
        /// </summary>
        private QDesc this[Guid id]
        {
            get
            {
                QDesc desc;
                lock (_jobs)
                {
                    _jobs.TryGetValue(id, out desc);
                }
                return desc;
            }
            set
            {
                lock(_jobs)
                {
                    _jobs.Add(id, value);
                }
            }
        }

        public IStatsSink Stats
        {
            get { return _instance; }
        }

        private static void SafeHandler<T>(DataSourceOperation arg1, T item, Action<DataSourceOperation, T> unsafeAction)
        {
            try
            {
                unsafeAction(arg1, item);
            }
            catch(Exception ex)
            {
                // ToString includes the stack trace; the handler then returns normally.
                DiagContext.Controller.TraceError("Failed to handle status update." +
                                                  "\\nError: {0}",
                                                  ex.ToString());
            }
        }

        private void OnJobRequestInserted(DataSourceOperation c, JobRequest _j)
        {
            _instance.OnJobRequest();
        }

        private void OnJobEntryUpdated(DataSourceOperation c, JobEntry job)
        {
            // A queued, started or executing job not yet tracked counts as enqueued. A finished
            // job that is still active is dequeued once with its whole seconds since Added, so
            // 150.7 s reports 150. Any other status changes nothing.
            var qDesc = this[job.Id];
            if (IsActiveOrQueued(job))
            {
                if (qDesc == null)
                {
                    _instance.OnJobEnqueue();
                    this[job.Id] = new QDesc();
                }
            }
            else
            {
                if (IsExecutionCompleted(job))
                {
                    if (qDesc != null && qDesc.Active)
                    {
                        qDesc.Active = false;
                        var time = DateTime.Now - qDesc.Added;
                        _instance.OnJobDequeue((int) time.TotalSeconds);
                    }
                }
            }
        }

        private static Expression<Func<TaskEntry, bool>> IsActiveTask()
        {
            return x => x.TaskEntryStatus == (int) TaskEntryStatus.Started ||
                        x.TaskEntryStatus == (int) TaskEntryStatus.Reported;
        }
        
        private static Expression<Func<JobEntry, bool>> IsJobQueuedOrActive()
        {
            return x => x.JobEntryStatus == (int) JobEntryStatus.Executing ||
                        x.JobEntryStatus == (int) JobEntryStatus.Started ||
                        x.JobEntryStatus == (int) JobEntryStatus.Queued;
        }

        /// <summary>
        /// Compiled on first use from the same expression as the startup query and then cached, so
        /// in-memory checks and the query agree on which statuses count.
        /// </summary>
        private static Func<JobEntry, bool> _isActiveOrQueued;
        private static bool IsActiveOrQueued(JobEntry job)
        {
            _isActiveOrQueued = _isActiveOrQueued ?? IsJobQueuedOrActive().Compile();
            return _isActiveOrQueued(job);
        }

        private static bool IsExecutionCompleted(JobEntry job)
        {
            switch(job.Status)
            {
                case JobEntryStatus.Cancelled: 
                case JobEntryStatus.Overriden:
                case JobEntryStatus.Committed:
                case JobEntryStatus.AbortedCancelled:
                case JobEntryStatus.AbortedFailed:
                    return true;
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Accepted or reaccepted tasks not yet tracked count as started jobs. Accomplished,
        /// cancelled or failed tasks that are still active report completion once, with whole
        /// seconds since tracking began. Task ids share the map with job ids.
        /// </summary>
        private void OnTaskEntryUpdated(DataSourceOperation c, TaskEntry task)
        {
            QDesc desc = this[task.Id];
            switch (task.Status)
            {
                case TaskEntryStatus.Accepted:
                case TaskEntryStatus.Reaccepted:
                    if (desc == null)
                    {
                        this[task.Id] = new QDesc();
                        _instance.OnJobStart();
                    }
                    break;
                case TaskEntryStatus.Accomplished:
                case TaskEntryStatus.Cancelled:
                case TaskEntryStatus.Failed:
                    if (desc != null && desc.Active)
                    {
                        var time = DateTime.Now - desc.Added;
                        desc.Active = false;

                        _instance.JobCompleted((int)time.TotalSeconds);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Added is fixed at creation and is the start point for every elapsed time. Active turns
        /// false once a finish is reported and nothing sets it back.
        /// </summary>
        private class QDesc
        {
            public QDesc()
            {
                Added = DateTime.Now;
                Active = true;
            }

            public DateTime Added { get; private set; }
            
            public bool Active { get; set; }
        }
    }
}
