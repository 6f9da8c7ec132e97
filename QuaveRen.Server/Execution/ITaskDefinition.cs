using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents task definition.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface ITaskDefinition
    {
        /// <summary>
        /// The agent ids this task may run on.
        /// </summary>
        ICollection<Guid> AllowedAgents { get; }
    }
}
