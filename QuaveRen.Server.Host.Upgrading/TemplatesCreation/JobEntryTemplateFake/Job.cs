/*
 * Serializable holder for a sequence of task definitions. The constructor rejects null but accepts
 * an empty sequence, and it stores the given sequence reference as it is.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    [Serializable]
    [Obsolete]
    internal class Job
    {
        private readonly IEnumerable<ITaskDefinition> _tasks;

        public Job(IEnumerable<ITaskDefinition> tasks)
        {
            if (tasks == null)
            {
                throw new ArgumentNullException("tasks");
            }
            _tasks = tasks;
        }

        public IEnumerable<ITaskDefinition> Tasks
        {
            get { return _tasks; }
        }
    }
}
