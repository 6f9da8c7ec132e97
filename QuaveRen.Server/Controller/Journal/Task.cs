using System;
using System.Linq;
using System.Linq.Expressions;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Controller.Journal {
    /// <summary>
    /// A task as seen by an executing agent; its definition and policy are loaded from the journal
    /// on first use and then cached.
    /// </summary>
    internal class Task : ITask {
        private readonly Guid _id;
        private readonly string _accessionCode;
        private readonly IDataSource _source;
        private readonly IScheduler _scheduler;
        private IPersistentTask _storage;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The task identifier.</param>
        /// <param name="accessionCode">The accession code of task in controller journal.</param>
        /// <param name="source">The data source.</param>
        /// <param name="scheduler">The scheduler.</param>
        public Task(Guid id, string accessionCode, IDataSource source, IScheduler scheduler) {
            // An empty accession code is rejected too, but reported as ArgumentNullException.
            if (String.IsNullOrEmpty(accessionCode)) {
                throw new ArgumentNullException("accessionCode");
            }

            if (source == null) {
                throw new ArgumentNullException("source");
            }

            if (scheduler == null) {
                throw new ArgumentNullException("scheduler");
            }

            this._id = id;
            this._accessionCode = accessionCode;
            this._source = source;
            this._scheduler = scheduler;
        }

        /// <summary>
        /// Gets the task identifier.
        /// </summary>
        public Guid Id
        {
            get { return this._id; }
        }

        /// <summary>
        /// Gets the task accession code.
        /// </summary>
        public string AccessionCode {
            get { return _accessionCode; }
        }

        /// <summary>
        /// Gets the authorization token.
        /// </summary>
        public string AuthToken {
            // A new token is built on every read from the impersonated roles of the render-report
            // definition, which loads the definition if it is not loaded yet.
            get { return AgentAuthorization.CreateAgentToken(ImpersonatedRoles); }
        }

        /// <summary>
        /// Gets the task definition to execute.
        /// </summary>
        /// <returns>Task definition.</returns>
        public ITaskDefinition GetTaskDefinition() {
            // Loads lazily without locking, so concurrent first calls may each query the source.
            if (_storage == null) {
                _storage = Initialize();
            }

            return _storage.Definition;
        }

        /// <summary>
        /// Gets the task policy to apply.
        /// </summary>
        /// <returns>The task policy.</returns>
        public ITaskPolicy GetTaskPolicy() {
            if (this._storage == null) {
                this._storage = this.Initialize();
            }

            return this._storage.Policy;
        }

        /// <summary>
        /// Commits the progress.
        /// </summary>
        /// <param name="progressPercentage">The progress.</param>
        public void Progress(int progressPercentage) {
            // Writes the percentage as given; the range is not checked here.
            _source.Update<TaskEntry>(x => x.Id == _id, x => x.Percentage = progressPercentage);
        }

        /// <summary>
        /// Completes the task and stores the result to the source.
        /// </summary>
        /// <param name="cancelled">Indicates that job was cancelled and task was not really completed.</param>
        /// <param name="result">The result.</param>
        public void Complete(bool cancelled, ITaskResult result) {
            _source.CompleteTask(_id, result, cancelled);
        }

        /// <summary>
        /// Fails the task and stores the execution result in the source.
        /// </summary>
        /// <param name="result">The result.</param>
        public void Fail(ITaskResult result) {
            _source.FailTask(_id, result);
        }

        private PersistentTask Initialize() {
            var data = _source.Query((IQueryable<TaskEntry> entries) => {
                var entry = entries.Where(x => x.Id == _id);
                // First throws if no entry with this id exists, for example after it has been
                // removed.
                return entry.Select(x => new {
                        Id = x.JobEntry.Id,
                        ScheduledTime = x.JobEntry.ScheduledTime,
                        Data = x.Task.Data
                    }).First();
            });

            // The job's scheduled time is the origin for cache expiration.
            return PersistentTask.Create(_accessionCode, data.Data, _scheduler, data.ScheduledTime);
        }

        private string[] ImpersonatedRoles
        {
            get
            {
                var renderReportTask = GetTaskDefinition() as RenderReportTask;
                // Null for tasks that are not render-report tasks.
                return renderReportTask?.ImpersonateRoles;
            }
        }
    }
}
