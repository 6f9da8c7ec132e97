/*
 * Serializable job wrapping a non-null sequence of task definitions. The sequence is kept as
 * given, so a lazy enumerable is evaluated again on each enumeration.
 */
using System;
using System.Collections.Generic;

using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class Job : IJob
    {
        private readonly IEnumerable<ITaskDefinition> _tasks;

        public Job(IEnumerable<ITaskDefinition> tasks)
        {
            if (tasks == null)
                throw new ArgumentNullException("tasks");

            _tasks = tasks;
        }

        public IEnumerable<ITaskDefinition> Tasks
        {
            get { return _tasks; }
        }
    }
}
