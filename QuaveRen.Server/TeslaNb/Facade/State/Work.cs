using System;

namespace TeslaNb.Facade.State
{
    /// <summary>
    /// A work item: the job a worker's runner executes, with its id and priority.
    /// </summary>
    [Serializable]
    public sealed class Work
    {
        public Work(ObjectId workId, object job, WorkPriority priority)
        {
            WorkId = workId;
            Job = job;
            Priority = priority;
        }

        public ObjectId WorkId { get; }

        public object Job { get; }

        public WorkPriority Priority { get; }
    }
}
