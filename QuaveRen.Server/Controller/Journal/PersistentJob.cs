/*
 * Converts a scheduled job entry into a form that can be stored, and rebuilds it from stored
 * bytes. The entry-based Create turns each task of a concrete Job into a persistent task,
 * concatenates the tasks' accession strings and joins the tasks' data into one escaped,
 * ';'-separated text. The two byte-based Create overloads split that text back into parts, rebuild
 * one persistent task per part and wrap their definitions in a new Job. Each result holds the
 * accession string, a grouping of job to tasks, and the raw bytes.
 */
namespace QuaveRen.Server.Controller.Journal
{
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;

    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Journal;
    using QuaveRen.Server.Scheduling;
    using QuaveRen.Server.Implementation;

    internal class PersistentJob : IPersistentJob
    {
        private readonly string _accessionString;
        private readonly IGrouping<IJob, IPersistentTask> _definition;
        private readonly byte[] _data;

        private PersistentJob(string accessionString, IGrouping<IJob, IPersistentTask> definition, byte[] data)
        {
            _accessionString = accessionString;
            _definition = definition;
            _data = data;
        }

        public static PersistentJob Create(IJobEntry entry, IScheduler scheduler)
        {
            var reducedAccessionCode = String.Empty;
            IGrouping<IJob, IPersistentTask> definition;
            byte[] data;
            // Only the concrete Job type exposes Tasks, so any other IJob is stored with no tasks,
            // empty data and an empty accession string, while the grouping's key remains that job.
            var job = entry.GetJob() as Job;

            if (job == null)
            {
                definition = new Grouping<IJob, IPersistentTask>(entry.GetJob(), new PersistentTask[] { });
                data = new byte[] { };
            }
            else
            {
                // ReSharper disable once PossibleMultipleEnumeration
                var items = new List<PersistentTask>();

                foreach (var taskDefinition in job.Tasks)
                {
                    string taskAccession;
                    items.Add(PersistentTask.Create(taskDefinition, scheduler, entry.ScheduledTime, out taskAccession));
                    // Accession strings are appended in task order with no separator, so tasks
                    // yielding "A1" and "B2" give "A1B2".
                    reducedAccessionCode += taskAccession;
                }

                definition =
                    new Grouping<IJob, IPersistentTask>(
                        // ReSharper disable once PossibleMultipleEnumeration
                        job,
                        // ReSharper disable once PossibleMultipleEnumeration
                        items.Cast<IPersistentTask>());

                // ReSharper disable once PossibleMultipleEnumeration
                var text = items.Select(x => x.GetData().GetString()).JoinEscaped(';');
                // The same escaped ';' joining is undone by SplitEscaped in the byte-based
                // overloads, which rely on one part per task in this order.
                data = text.GetBytes();
            }

            return new PersistentJob(reducedAccessionCode, definition, data);
        }

        /// <summary>
        /// Rebuilds tasks with the scheduler and scheduled time, unlike the two-argument overload
        /// below.
        /// </summary>
        public static PersistentJob Create(string accessionCode, byte[] data, IScheduler scheduler, DateTime scheduledTime)
        {
            IGrouping<IJob, IPersistentTask> definition;

            var text = data.GetString();
            var parts = text.SplitEscaped(';').ToArray();

            // When splitting yields no parts, the grouping gets a null key and no tasks rather
            // than an empty Job.
            if (parts == null || parts.Length == 0)
                definition = new Grouping<IJob, IPersistentTask>(null, new PersistentTask[] { });
            else
            {
                // Every task receives the whole stored accession code, not a per-task piece of it;
                // ToList makes each task get created exactly once.
                var items =
                    // ReSharper disable once PossibleMultipleEnumeration
                    parts
                        // ReSharper disable once PossibleMultipleEnumeration
                        .Select(x => PersistentTask.Create(accessionCode, x.GetBytes(), scheduler, scheduledTime))
                            // ReSharper disable once PossibleMultipleEnumeration
                            .ToList();

                // The rebuilt Job lists task definitions in stored order, and the original bytes
                // are kept as passed instead of being serialized again.
                definition =
                    new Grouping<IJob, IPersistentTask>(
                        new Job(
                            items.Select(x => x.Definition)),
                        // ReSharper disable once PossibleMultipleEnumeration
                        items.Cast<IPersistentTask>());
            }

            return new PersistentJob(accessionCode, definition, data);
        }

        /// <summary>
        /// Same parsing as the overload above, but tasks are created without a scheduler or
        /// scheduled time.
        /// </summary>
        public static PersistentJob Create(string accessionCode, byte[] data)
        {
            IGrouping<IJob, IPersistentTask> definition;

            var text = data.GetString();
            var parts = text.SplitEscaped(';').ToArray();

            if (parts == null || parts.Length == 0)
                definition = new Grouping<IJob, IPersistentTask>(null, new PersistentTask[] { });
            else
            {
                var items =
                    // ReSharper disable once PossibleMultipleEnumeration
                    parts
                        // ReSharper disable once PossibleMultipleEnumeration
                        .Select(x => PersistentTask.Create(accessionCode, x.GetBytes()))
                            // ReSharper disable once PossibleMultipleEnumeration
                            .ToList();

                definition =
                    new Grouping<IJob, IPersistentTask>(
                        new Job(
                            items.Select(x => x.Definition)),
                        // ReSharper disable once PossibleMultipleEnumeration
                        items.Cast<IPersistentTask>());
            }

            return new PersistentJob(accessionCode, definition, data);
        }

        public string GetAccessionString()
        {
            return _accessionString;
        }

        public IGrouping<IJob, IPersistentTask> GetDefinition()
        {
            return _definition;
        }

        public byte[] GetData()
        {
            return _data;
        }

        /// <summary>
        /// Minimal IGrouping that holds a key and a sequence; a null key is allowed, but null
        /// elements are rejected. It enumerates the passed sequence afresh on every call, so the
        /// lazy Cast over the task list is read again each time.
        /// </summary>
        private class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
        {
            private readonly TKey _key;
            private readonly IEnumerable<TElement> _elements;

            public Grouping(TKey key, IEnumerable<TElement> elements)
            {
                if (elements == null)
                    throw new ArgumentNullException("elements");

                _key = key;
                _elements = elements;
            }

            public TKey Key { get { return _key; } }

            public IEnumerator<TElement> GetEnumerator()
            {
                return _elements.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _elements.GetEnumerator();
            }
        }
    }
}
