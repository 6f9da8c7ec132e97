/*
 * Declares a task with its Id, AccessionCode and AuthToken, getters for its definition and policy,
 * and calls that report percentage progress or end it through Complete or Fail.
 */
using System;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents a task.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface ITask
    {
        Guid Id { get; }
        string AccessionCode { get; }
        string AuthToken { get; }
        ITaskDefinition GetTaskDefinition();
        ITaskPolicy GetTaskPolicy();
        void Progress(int progressPercentage);
        void Complete(bool cancelled, ITaskResult result);
        void Fail(ITaskResult result);
    }
}
