using System;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Provides methods to notify and register agents.
    /// </summary>
    /// <remarks><threadsafety>Thread-safe.</threadsafety></remarks>
    public interface IAgentReception
    {
        /// <summary>
        /// Register an agent.
        /// </summary>
        /// <param name="agentState">
        /// State of the agent, indicates the information upon which the registration is made.
        /// The state of an agent given here will consistent with the one obtained via <see cref="IAgentStateProvider.QueryStates"/>.
        /// </param>
        /// <returns>The registration of the specified agent state.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="agentState"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">Agent is already registered.</exception>
        /// <exception cref="ArgumentException">Client count of the agent has reached its upper limit.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Status of the agent is not ready.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="AgentState.ProtocolVersion"/> does not match.</exception>
        IAgentRegistration Register(AgentState agentState);

        /// <summary>
        /// Notifies the agent reception of the agent's state.
        /// </summary>
        /// <param name="agentState">
        /// State of the agent, indicates the information upon which the notification was made.
        /// The state of an agent given here will consistent with the one obtained via <see cref="IAgentStateProvider.QueryStates"/>.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="agentState"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">Agent is not registered.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="AgentState.ProtocolVersion"/> does not match.</exception>
        void Notify(AgentState agentState);

        /// <summary>
        /// Unregisters the specified agent.
        /// </summary>
        /// <param name="registration">The registration of the agent to unregister, indicates which agent should be removed.</param>
        /// <param name="agentState">
        /// State of the agent, indicates the information upon which the unregistration will be made.
        /// The state of an agent given here will consistent with the one obtained via <see cref="IAgentStateProvider.QueryStates"/>.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="registration"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="agentState"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">Agent is not registered.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Identifier of the agent state does not match.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="AgentState.ProtocolVersion"/> does not match.</exception>
        void Unregister(IAgentRegistration registration, AgentState agentState);
    }
}
