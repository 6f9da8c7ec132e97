using System.Collections.Generic;
using TeslaNb.Facade;
using TeslaNb.Facade.State;

namespace TeslaNb.Core.Messages
{
    // The messages between the master and its workers.

    /// <summary>A worker announces itself (and repeats it while idle).</summary>
    public sealed class RegisterWorker
    {
        public RegisterWorker(string workerId, IDictionary<string, string> metadata, WorkPriority priority)
        {
            WorkerId = workerId;
            Metadata = metadata;
            Priority = priority;
        }

        public string WorkerId { get; }

        public IDictionary<string, string> Metadata { get; }

        public WorkPriority Priority { get; }
    }

    /// <summary>A worker is idle and takes the next work item it may run.</summary>
    public sealed class WorkerRequestsWork
    {
        public WorkerRequestsWork(string workerId)
        {
            WorkerId = workerId;
        }

        public string WorkerId { get; }
    }

    /// <summary>A worker's runner finished a work item.</summary>
    public sealed class WorkIsDone
    {
        public WorkIsDone(string workerId, ObjectId workId, object result)
        {
            WorkerId = workerId;
            WorkId = workId;
            Result = result;
        }

        public string WorkerId { get; }

        public ObjectId WorkId { get; }

        public object Result { get; }
    }

    /// <summary>A worker's runner failed a work item.</summary>
    public sealed class WorkFailed
    {
        public WorkFailed(string workerId, ObjectId workId, object reason)
        {
            WorkerId = workerId;
            WorkId = workId;
            Reason = reason;
        }

        public string WorkerId { get; }

        public ObjectId WorkId { get; }

        public object Reason { get; }
    }
}
