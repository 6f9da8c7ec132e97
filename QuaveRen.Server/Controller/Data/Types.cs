namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Enumerates possible job priority values.
    /// </summary>
    public enum JobEntryPriority : byte
    {
        /// <summary>
        /// Low priority.
        /// </summary>
        Low,

        /// <summary>
        /// Normal priority.
        /// </summary>
        Normal,

        /// <summary>
        /// High priority.
        /// </summary>
        High,

        /// <summary>
        /// Immediate priority.
        /// </summary>
        Immediate
    }

    /// <summary>
    /// Describes job request status.
    /// </summary>
    internal enum JobRequestStatus
    {
        /// <summary>
        /// Job request is enqueued.
        /// </summary>
        Queued,

        /// <summary>
        /// Job request is cancelled before it has got to queue.
        /// </summary>
        Cancelled
    }

    /// <summary>
    /// Describes job entry status.
    /// </summary>
    internal enum JobEntryStatus : byte
    {
        /// <summary>
        /// Job entry is in queue.
        /// </summary>
        Queued,

        /// <summary>
        /// All job tasks are in the acceptance phase.
        /// </summary>
        Started,

        /// <summary>
        /// At least one task of a job is either in execution or in reexecution phase.
        /// </summary>
        Executing,

        /// <summary>
        /// A job is cancelled due to controller stop, all tasks are in aborted state.
        /// </summary>
        Cancelled,

        /// <summary>
        /// A job is cancelled because it is overriden due to the future schedule time, all tasks are in aborted state.
        /// </summary>
        /// <remarks>expr: a job of a cancelled task is overriden</remarks>
        Overriden,

        /// <summary>
        /// A job is successfully committed.
        /// </summary>
        Committed,

        /// <summary>
        /// A job is aborted ungracefully due to CancelReason.ClientDisconnect.
        /// </summary>
        /// <remarks>expr: a job of a task marked for cancellation can't be restarted</remarks>
        AbortedCancelled,

        /// <summary>
        /// A job is aborted due to invalidated execution.
        /// </summary>
        /// <remarks>expr: a job of task pending or having an active 'ClientInactive' job request can't be restarted</remarks>
        AbortedFailed,

        // Other names the callers give these states, and the states only they use.
        Running = Executing,
        Accomplished = Committed,
        Succeeded = Committed,
        Aborted = AbortedCancelled,
        Faulted,
        Error = Faulted,
        SucceededWithInformation,
        SucceededWithWarnings
    }

    /// <summary>
    /// Describes task entry status.
    /// </summary>
    internal enum TaskEntryStatus : byte
    {
        /// <summary>
        /// Task is waiting for execution.
        /// </summary>
        Pending,

        /// <summary>
        /// Task is being executed.
        /// </summary>
        Executing,

        /// <summary>
        /// Task is being reexecuted.
        /// </summary>
        /// <remarks>No longer used.</remarks>
        Reexecuting,

        /// <summary>
        /// Task is being accepted.
        /// </summary>
        Accepted,

        /// <summary>
        /// Task is being reaccepted.
        /// </summary>
        /// <remarks>No longer used.</remarks>
        Reaccepted,

        /// <summary>
        /// Task has been failed at validation.
        /// </summary>
        /// <remarks>expr: can be legacy, obsolete since R1</remarks>
        Aborted,

        /// <summary>
        /// Task execution success.
        /// </summary>
        /// <remarks>expr: completed successfully</remarks>
        Accomplished,

        /// <summary>
        /// Task is cancelled.
        /// </summary>
        /// <remarks>expr: cancelled but may be restarted</remarks>
        Cancelled,

        /// <summary>
        /// Agent failed the task on validation.
        /// </summary>
        /// <remarks>expr: since R1 validation invalidate the task rather then abort</remarks>
        FailedOnFirstAttempt,

        /// <summary>
        /// Task execution has been failed on retry.
        /// </summary>
        Failed,

        // Other names the callers give these states, and the state only they use.
        Running = Executing,
        Committed = Accomplished,
        AbortedCancelled = Cancelled,
        Restored
    }
}
