using System.Collections.Generic;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// A job: the task definitions queued together.
    /// </summary>
    public interface IJob
    {
        IEnumerable<ITaskDefinition> Tasks { get; }
    }
}
