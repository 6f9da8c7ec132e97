/*
 * Turns changes in the journal and controller data sources into statistics calls on an IStatsSink.
 * The constructor opens the Windows counters, seeds them from the journal with the number of
 * queued jobs and running tasks, and subscribes handlers for job request inserts, job and task
 * updates, and agent updates; if the counters cannot be opened it keeps a NullSink and subscribes
 * nothing. The job and task handlers share one lock-guarded map of tracked ids, which records when
 * each id was first seen so its queue or execution time can be measured when it finishes. A second
 * map records whether each agent counts as connected.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Linq.Expressions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Implementation;
using Agent = QuaveRen.Server.Controller.Data.Agent;
using Job = QuaveRen.Server.Controller.Data.Job;
using JobEntry = QuaveRen.Server.Controller.Data.JobEntry;
using JobEntryStatus = QuaveRen.Server.Controller.Data.JobEntryStatus;
using JobRequest = QuaveRen.Server.Controller.Data.JobRequest;
using TaskEntry = QuaveRen.Server.Controller.Data.TaskEntry;
using TaskEntryStatus = QuaveRen.Server.Controller.Data.TaskEntryStatus;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
	internal class PerformanceAdvisor
	{
		/// <summary>
		/// Keyed by both job ids and task ids; entries are added but never removed, so each id is
		/// counted at most once for its start and once for its finish for the life of this object.
		/// </summary>
		private readonly IDictionary<Guid, TrackedEntry> _jobs = new Dictionary<Guid, TrackedEntry>();
        /// <summary>
        /// Agent id to true for Idle or Busy and false for Retiring or Retired, as last reported;
        /// other statuses leave an existing entry unchanged and add none.
        /// </summary>
        private readonly IDictionary<Guid, bool> _agents = new Dictionary<Guid, bool>();
		private readonly IStatsSink _instance;
        /// <summary>
        /// Compiled from IsJobQueuedOrActive on the first call to IsActiveOrQueued, then reused for
        /// every later check.
        /// </summary>
        private static Func<JobEntry, bool> _isActiveOrQueued;

		public PerformanceAdvisor(IDataSource journalSource, IDataSource controllerSource)
		{
            if(journalSource == null)
                throw new ArgumentNullException("journalSource");

            if (controllerSource == null)
                throw new ArgumentNullException("controllerSource");

            // Seeding and subscribing happen only when this is set, so with a NullSink the data
            // sources are not used after the null checks.
            bool countersCreated = false;

            try
            {
                _instance = new WindowsPerformanceCounters();
		        countersCreated = true;
            }
            catch (Exception e)
            {
                DiagContext.Controller.TraceWarning("Failed to initialize performance counters. Category might not be registered.\n" + "Error: " + e.Message);
                _instance = new NullSink();
            }

            if (countersCreated)
            {
                int qCount = 0;
                int execCount = 0;

                try
                {
                        // queued jobs
                        Guid[] queuedJobs = journalSource.Query<JobEntry, Guid[]>((x) => x.Where(IsJobQueuedOrActive())
                                                      .Select(entry => entry.Id).Distinct().ToArray());
                        // Each id gets a TrackedEntry stamped with the current time, so a job
                        // already waiting at startup has its queue time measured from now;
                        // Distinct matters because the indexer's setter adds and would throw on a
                        // repeated id.
                        queuedJobs.ForEach((guid) => this[guid] = new TrackedEntry());
                        qCount = queuedJobs.Length;

                        // active tasks
                        execCount = journalSource.Query<TaskEntry, Int32>((x) => x.Count(IsActiveTask()));
                }
                catch (Exception)
                {
                    // getting info failed - not serious
                }

                // Init runs even when seeding threw; if only the task count query failed, the
                // queued count is kept and the running count stays zero. Request and agent counts
                // start at zero.
                _instance.Init(0, qCount, execCount, 0);

                // Each handler is wrapped in SafeHandler, so an exception inside it is traced as
                // an error and does not reach the data source that raised the event.
                journalSource.AddEventHandler<JobRequest>((x, y) => x == DataSourceOperation.Insert, (operation, request) => SafeHandler(operation, request, OnJobRequestInserted));
                journalSource.AddEventHandler<JobEntry>((x, y) => x == DataSourceOperation.Update, (DataSourceOperation operation, JobEntry job) => SafeHandler(operation, job, OnJobEntryUpdated));
                journalSource.AddEventHandler<TaskEntry>((x, y) => x == DataSourceOperation.Update, (DataSourceOperation operation, TaskEntry request) => SafeHandler(operation, request, OnTaskEntryUpdated));

                // Agent updates come from the controller source, not the journal.
                controllerSource.AddEventHandler<Agent>((operation, x) => operation == DataSourceOperation.Update, (operation, request) => SafeHandler(operation, request, OnAgentsChange));
            }
        }

	    public IStatsSink Stats
	    {
		    get { return _instance; }
	    }

	    /// <summary>
	    /// Returns null for an unknown id; the setter uses Add, so assigning an id already present
	    /// throws ArgumentException, which SafeHandler then traces.
	    /// </summary>
	    private TrackedEntry this[Guid id]
		{
			get
			{ 
				lock (_jobs)
				{
					TrackedEntry item;
					_jobs.TryGetValue(id, out item); 
					return item;
				}
			}
			set
			{
				lock (_jobs)
				{
					_jobs.Add(id, value);
				}
			}
		}

		private class TrackedEntry
		{
			public TrackedEntry()
			{
				Added = DateTime.Now;
				Active = true;
			}

			public DateTime Added
			{
				get; 
				private set;
			}

			public bool Active
			{
				get; 
				set;
			}
		}

        private static void SafeHandler<T>(DataSourceOperation operation, T item, Action<DataSourceOperation, T> unsafeAction)
        {
            try
            {
                unsafeAction(operation, item);
            }
            catch (Exception e)
            {
                DiagContext.Controller.TraceError("Failed to handle status update.\nError: " + e.Message);
            }
        }

        private void OnJobRequestInserted(DataSourceOperation operation, JobRequest request)
	    {
                _instance.OnJobRequest();
	    }

		private void OnJobEntryUpdated(DataSourceOperation operation, JobEntry job)
        {
            TrackedEntry d = this[job.Id];
            // Error, Queued and Running count as queued here; a job first seen in one of them
            // raises the queue counter once, and later updates in these states do nothing.
            if (IsActiveOrQueued(job))
            {
                if (d == null)
                {
                    _instance.OnJobEnqueue();
                    this[job.Id] = new TrackedEntry();
                }
            }
            else if (IsExecutionCompleted(job))
            {
                // Active makes the dequeue count once: a job tracked 90.7 seconds before
                // completing reports 90, since the cast truncates, and a later completed update
                // finds Active false and is skipped.
                if (d != null && d.Active)
                {
                    d.Active = false;
                    double time = (DateTime.Now - d.Added).TotalSeconds;
                    _instance.OnJobDequeue((int) time);
                }

                // The download counter is fed only when the stored job details yield a result that
                // is a ReportTaskResult; otherwise nothing is reported.
                ReportTaskResult reportResult = (JobEntryDetails.FromBytes(job.Details).IfNotNull(x => x.Result) as ReportTaskResult);
                if (reportResult != null)
                    _instance.ReportDownloaded(reportResult.StreamLength);
            }
        }

        /// <summary>
        /// Built as an expression so the data source can evaluate it inside the startup Query call.
        /// </summary>
        private static Expression<Func<TaskEntry, bool>> IsActiveTask()
        {
            return (x) =>
                   (x.TaskEntryStatus == (byte)TaskEntryStatus.Running);
        }

        /// <summary>
        /// The same expression serves the startup query and, once compiled, the in-memory check in
        /// IsActiveOrQueued, so both agree on which statuses count as queued.
        /// </summary>
        private static Expression<Func<JobEntry, bool>> IsJobQueuedOrActive()
        {
            return (x) =>
                   (
                       x.JobEntryStatus == (byte)JobEntryStatus.Error ||
                       x.JobEntryStatus == (byte)JobEntryStatus.Queued ||
                       x.JobEntryStatus == (byte)JobEntryStatus.Running
                   );
        }

        private static bool IsActiveOrQueued(JobEntry job)
        {
            _isActiveOrQueued = _isActiveOrQueued ?? IsJobQueuedOrActive().Compile();
            return _isActiveOrQueued(job);
        }

        /// <summary>
        /// Statuses not listed, Error among them, are not completed; IsActiveOrQueued counts Error
        /// as queued instead.
        /// </summary>
        private static bool IsExecutionCompleted(JobEntry job)
		{
            switch (job.Status)
            {
                case JobEntryStatus.Succeeded:
                case JobEntryStatus.SucceededWithInformation:
                case JobEntryStatus.SucceededWithWarnings:
                case JobEntryStatus.Cancelled:
                case JobEntryStatus.Aborted:
                    return true;
            }

            return false;
		}

        private void OnTaskEntryUpdated(DataSourceOperation operation, TaskEntry task)
		{
            // Task ids share the map with job ids; an Accepted task not tracked so far is timed
            // from now and raises the executing count.
            TrackedEntry d = this[task.Id];

            switch (task.Status)
            {
                case TaskEntryStatus.Accepted:
                    if (d == null)
                    {
                        this[task.Id] = new TrackedEntry();
                        _instance.OnJobStart();
                    }
					break;

				case TaskEntryStatus.Accomplished:
				case TaskEntryStatus.Cancelled:
				case TaskEntryStatus.Failed:
					// Accomplished, cancelled and failed tasks each lower the executing count once
					// and report elapsed whole seconds, truncated as for jobs.
					if (d != null && d.Active)
					{
						double time = (DateTime.Now - d.Added).TotalSeconds;
						d.Active = false;
						_instance.JobCompleted((int) time);
					}
					break;
			}
		}

		private void OnAgentsChange(DataSourceOperation operation, Agent agent)
		{
			switch (agent.Status)
			{
				case AgentStatus.Idle:
				case AgentStatus.Busy:
					UpdateAgentInfo(agent.Id, true);
					break;
				case AgentStatus.Retiring:
				case AgentStatus.Retired:
					UpdateAgentInfo(agent.Id, false);
					break;
			}
			// The count is recomputed from the map and pushed on every agent update, including
			// updates whose status left the map unchanged.
			int activeAgentCount = _agents.Count(x => x.Value);
			_instance.UpdateAgentCount(activeAgentCount);
		}

	    private void UpdateAgentInfo(Guid agentId, bool isActive)
	    {
	        // Inserts or overwrites, so an agent going from Busy to Retired flips its flag instead
	        // of being added twice.
	        if (_agents.ContainsKey(agentId))
	        {
	            _agents[agentId] = isActive;
	        }
	        else
	        {
	            _agents.Add(agentId,isActive);
	        }
	    }
	}
}
