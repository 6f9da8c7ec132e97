using System;
using System.Linq;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Provides information about an agent state.
    /// </summary>
    internal interface IAgentRegistry
    {
        /// <summary>
        /// Performs query against the source.
        /// </summary>
        /// <typeparam name="TResult">Type of the result.</typeparam>
        /// <param name="query">Query to execute.</param>
        /// <returns>Execution result.</returns>
        TResult Query<TResult>(Func<IQueryable<AgentRegistration>, TResult> query);

        /// <summary>
        /// Occurs when a new agent registration is added.
        /// </summary>
        event Action<AgentRegistration> Added;

        /// <summary>
        /// Occurs when an agent registration is ready to execute.
        /// </summary>
        /// <remarks>first ready after a new agent is added or a restart timeout is elapsed</remarks>
        event Action<AgentRegistration> Ready;

        /// <summary>
        /// Occurs when an agent registration is marked for removal when an agent has notified that it is gone intentionally.
        /// </summary>
        event Action<AgentRegistration> ShuttedDown;
        
        /// <summary>
        /// Occurs when an agent registration is removed.
        /// </summary>
        /// <remarks>actual removal when shutdown is canceled</remarks>
        event Action<AgentRegistration> Removed;
    }
}
