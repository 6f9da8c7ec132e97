/*
 * Builds a journal-storable form of a job and rebuilds it later, pairing the job with its
 * persistent tasks and one byte payload. The entry-based Create walks the job's tasks and has
 * PersistentTask capture each task's data and policy. It then joins the task data strings with ';'
 * into the payload. The byte-based Create overloads split that payload back into per-task pieces
 * and recreate each task from its piece, with or without a scheduler for policy lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Controller.Journal {
    /// <summary>
    /// The fields are set only in the private constructor, so every instance comes from one of the
    /// Create overloads.
    /// </summary>
    internal class PersistentJob : IPersistentJob {
        private readonly string _accessionString;
        private readonly IGrouping<IJob, IPersistentTask> _definition;
        private readonly byte[] _data;

        private PersistentJob(string accessionString, IGrouping<IJob, IPersistentTask> definition, byte[] data) {
            this._accessionString = accessionString;
            this._definition = definition;
            this._data = data;
        }

        /// <summary>
        /// Creates a persistent job from the job entry.
        /// </summary>
        /// <param name="entry">The job entry.</param>
        /// <param name="scheduler">The scheduler.</param>
        /// <returns>The persistent job.</returns>
        public static PersistentJob Create(IJobEntry entry, IScheduler scheduler) {
            string taskAccession = string.Empty;
            IGrouping<IJob, IPersistentTask> definition;
            byte[] data;
            // The as-cast yields null for any IJob that is not the concrete Job type, which sends
            // it to the branch with no tasks, an empty payload and an empty accession string.
            Implementation.Job job = entry.GetJob() as Job;

            if (job == null) {
                definition = new Grouping<IJob, IPersistentTask>(entry.GetJob(), new PersistentTask[0]);
                data = new byte[0];
            } else {
                List<PersistentTask> tasks = new List<PersistentTask>();
                string localAccession;

                foreach (ITaskDefinition task in job.Tasks) {
                    // The entry's scheduled time becomes the origin from which each task's cache
                    // expiration is computed.
                    tasks.Add(PersistentTask.Create(task, scheduler, entry.ScheduledTime, out localAccession));
                    // Accessions are concatenated without a separator, so tasks with accessions
                    // "A" and "B" give "AB"; a job with no tasks leaves the empty string.
                    taskAccession += localAccession;
                }

                definition = new Grouping<IJob, IPersistentTask>(job, tasks.Cast<IPersistentTask>());
                // Each task's bytes become a string and are joined with ';' by JoinEscaped; the
                // byte-based Create overloads undo this with SplitEscaped and GetBytes, so both
                // sides must use the same separator.
                data = SerializationExtension.GetBytes(SerializationExtension.JoinEscaped(tasks.Select(x => x.GetData().GetString()), ';'));
            }

            return new PersistentJob(taskAccession, definition, data);
        }

        /// <summary>
        /// Creates the persistent job.
        /// </summary>
        /// <param name="accessionCode">The accession code.</param>
        /// <param name="data">The raw data string.</param>
        /// <param name="scheduler">The scheduler.</param>
        /// <param name="scheduledTime">Time origin.</param>
        /// <returns>The persistent job.</returns>
        public static PersistentJob Create(string accessionCode, byte[] data, IScheduler scheduler,
            DateTime scheduledTime) {
            // Each escaped ';'-separated piece is one task's data, and the piece order gives the
            // task order of the rebuilt job.
            string[] tasks = data.GetString().SplitEscaped(';').ToArray();
            IGrouping<IJob, IPersistentTask> definition;

            if (tasks == null || tasks.Length == 0) {
                // With no pieces the key is null, which Grouping accepts; only a null element
                // sequence is rejected.
                definition = new Grouping<IJob, IPersistentTask>(
                    null,
                    new PersistentTask[0]);
            } else {
                // The one accessionCode is given to every task, unlike the entry-based Create
                // where each task reports its own accession; scheduledTime is the cache origin of
                // every task policy.
                var persistenTasks = tasks.Select(x => PersistentTask.Create(accessionCode, x.GetBytes(), scheduler, scheduledTime)).ToList();

                // The key is a new Job built from the recreated definitions, not the job object
                // that was first stored.
                definition = new Grouping<IJob, IPersistentTask>(
                    new Job(persistenTasks.Select(x => x.Definition)),
                    persistenTasks.Cast<IPersistentTask>());
            }

            return new PersistentJob(accessionCode, definition, data);
        }

        /// <summary>
        /// Creates the persistent job.
        /// </summary>
        /// <param name="accessionCode">The accession code.</param>
        /// <param name="data">The raw data string.</param>
        /// <returns>The persistent job.</returns>
        public static PersistentJob Create(string accessionCode, byte[] data) {
            string[] tasks = data.GetString().SplitEscaped(';').ToArray();
            IGrouping<IJob, IPersistentTask> definition;

            if (tasks == null || tasks.Length == 0) {
                definition = new Grouping<IJob, IPersistentTask>(
                    null,
                    new PersistentTask[0]);
            } else {
                // No scheduler is passed, so every task rebuilt here has a null Policy.
                var persistenTasks = tasks.Select(x => PersistentTask.Create(accessionCode, x.GetBytes())).ToList();

                definition = new Grouping<IJob, IPersistentTask>(
                    new Job(persistenTasks.Select(x => x.Definition)),
                    persistenTasks.Cast<IPersistentTask>());
            }

            return new PersistentJob(accessionCode, definition, data);
        }

        public string GetAccessionString() {
            return _accessionString;
        }

        /// <summary>
        /// Gets the definition of job and tasks to execute.
        /// </summary>
        /// <returns>The definition.</returns>
        public IGrouping<IJob, IPersistentTask> GetDefinition() {
            return _definition;
        }

        /// <summary>
        /// Gets the raw data of the job.
        /// </summary>
        /// <returns>The data.</returns>
        public byte[] GetData() {
            return _data;
        }

        /// <summary>
        /// Keeps a reference to the sequence it is given; with the Cast views passed above, each
        /// enumeration reads through to the underlying task list.
        /// </summary>
        private class Grouping<TKey, TElement> : IGrouping<TKey, TElement> {
            private readonly TKey _key;
            private readonly IEnumerable<TElement> _elements; 
            
            public Grouping(TKey key, IEnumerable<TElement> elements) {
                if (elements == null) {
                    throw new ArgumentNullException("elements");
                }

                _key = key;
                _elements = elements;
            }

            public TKey Key {
                get { return _key; }
            }

            public IEnumerator<TElement> GetEnumerator() {
                return _elements.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return _elements.GetEnumerator();
            }
        }
    }
}
