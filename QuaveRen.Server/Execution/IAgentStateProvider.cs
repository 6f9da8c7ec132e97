using System.Collections.Generic;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Provides access to agent states.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IAgentStateProvider
    {
        /// <summary>
        /// Gets all registrations.
        /// </summary>
        /// <returns>All registrations.</returns>
        IEnumerable<IAgentRegistration> QueryRegistrations();

        /// <summary>
        /// Gets all states of the agents.
        /// </summary>
        /// <returns>States of the agent.</returns>
        IEnumerable<AgentState> QueryStates();
    }
}
