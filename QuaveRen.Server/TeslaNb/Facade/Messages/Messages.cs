using System;
using System.Collections.Generic;
using QuaveRen.Server.Execution;

namespace TeslaNb.Facade.Messages
{
    // The messages of the work distribution that callers send or receive.

    /// <summary>Sent by a runner to its worker when the work is done.</summary>
    public sealed class WorkComplete
    {
        public WorkComplete(ITaskResult result)
        {
            Result = result;
        }

        public ITaskResult Result { get; }
    }

    /// <summary>Stops a work item: dropped when still queued, its runner aborted when running.</summary>
    public sealed class CancelWork
    {
        public CancelWork(ObjectId workId)
        {
            WorkId = workId;
        }

        public ObjectId WorkId { get; }
    }

    /// <summary>Asks the runner of a work item to stop rendering; the runner decides how.</summary>
    public sealed class CancelRender
    {
        public CancelRender(ObjectId workId)
        {
            WorkId = workId;
        }

        public ObjectId WorkId { get; }
    }

    /// <summary>Told to the status watcher when a worker takes a work item.</summary>
    public sealed class WorkInProgress
    {
        public WorkInProgress(ObjectId workId, string workerId)
        {
            WorkId = workId;
            WorkerId = workerId;
        }

        public ObjectId WorkId { get; }

        public string WorkerId { get; }
    }

    /// <summary>Told to the status watcher when a work item is done.</summary>
    public sealed class WorkResult
    {
        public WorkResult(ObjectId workId, object result)
        {
            WorkId = workId;
            Result = result;
        }

        public ObjectId WorkId { get; }

        public object Result { get; }
    }

    /// <summary>Told to the status watcher when a work item failed.</summary>
    public sealed class WorkFault
    {
        public WorkFault(ObjectId workId, object reason)
        {
            WorkId = workId;
            Reason = reason;
        }

        public ObjectId WorkId { get; }

        public object Reason { get; }
    }

    /// <summary>Told to the status watcher when a work item was cancelled.</summary>
    public sealed class WorkCancel
    {
        public WorkCancel(ObjectId workId)
        {
            WorkId = workId;
        }

        public ObjectId WorkId { get; }
    }

    /// <summary>Asks the master for the state of every worker; answered with WorkerStateEvent[].</summary>
    public sealed class WorkersInfoRequest
    {
    }

    /// <summary>Makes the master forget the workers of an agent, failing their running work.</summary>
    public sealed class TerminateAgentWorkers
    {
        public TerminateAgentWorkers(Guid agentId)
        {
            AgentId = agentId;
        }

        public Guid AgentId { get; }
    }

    public enum WorkerStatus
    {
        Idle,
        Busy,
        Removed
    }

    /// <summary>Published on the event stream by the master whenever a worker changes state.</summary>
    public sealed class WorkerStateEvent
    {
        public WorkerStateEvent(string workerId, IDictionary<string, string> metadata, WorkerStatus status, ObjectId workId)
        {
            WorkerId = workerId;
            Metadata = metadata;
            Status = status;
            WorkId = workId;
        }

        public string WorkerId { get; }

        public IDictionary<string, string> Metadata { get; }

        public WorkerStatus Status { get; }

        public ObjectId WorkId { get; }
    }
}
