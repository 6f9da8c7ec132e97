using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Journal {
    /// <summary>
    /// Journal entry details that expose only the first task result, plus the job when the
    /// two-argument constructor is used.
    /// </summary>
    internal class PersistentJournalEntryDetails : IJournalEntryDetails {
        private readonly ITaskResult _taskResult;
        private readonly IJob _job;
        private readonly Guid _taskId;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="taskResults">Results of completed tasks.</param>
        public PersistentJournalEntryDetails(IEnumerable<ITaskResult> taskResults) {
            if (taskResults == null) {
                throw new ArgumentNullException("taskResults");
            }

            // Results after the first are dropped; with an empty sequence Result is null.
            _taskResult = taskResults.FirstOrDefault();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="taskResults">Results of completed tasks.</param>
        public PersistentJournalEntryDetails(IJob job, IEnumerable<ITaskResult> taskResults)
            : this(taskResults) {
            // This check runs after the chained constructor has already read taskResults.
            if (job == null) {
                throw new ArgumentNullException("job");
            }

            _job = job;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="taskId">The task whose result the details hold.</param>
        /// <param name="taskResult">Result of the task, could be null.</param>
        public PersistentJournalEntryDetails(IJob job, Guid taskId, ITaskResult taskResult) {
            _job = job;
            _taskId = taskId;
            _taskResult = taskResult;
        }

        /// <summary>
        /// Gets the id of the task whose result the details hold.
        /// </summary>
        public Guid TaskId {
            get {
                return _taskId;
            }
        }

        /// <summary>
        /// Gets job, could be null if not available.
        /// </summary>
        public IJob Job {
            get {
                return _job;
            }
        }

        /// <summary>
        /// Gets result of completed task.
        /// </summary>
        public ITaskResult Result {
            get {
                return _taskResult;
            }
        }
    }
}
