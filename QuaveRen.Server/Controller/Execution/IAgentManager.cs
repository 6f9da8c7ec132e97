using System;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Manages agents. Delegates tasks to them, cancels execution when required and subscribes to their events.
    /// </summary>
    public interface IAgentManager
    {
        /// <summary>
        /// Occurs when an agent becomes available.
        /// </summary>
        event Action AgentAvailable;

        /// <summary>
        /// Occurs when an agent restart interval is expired.
        /// </summary>
        event Action AgentRestartTimeout;

        /// <summary>
        /// Delegates a task to an agent defined by an agent plan.
        /// </summary>
        /// <param name="taskId">The ID of the task to be executed.</param>
        /// <returns>True if the agent to execute the task is found, otherwise false.</returns>
        bool Delegate(Guid taskId);

        /// <summary>
        /// Cancels the task execution if such is performed by an agent.
        /// </summary>
        /// <param name="taskId">The ID of the task execution of which is to be terminated.</param>
        void Cancel(Guid taskId);

        /// <summary>
        /// Check connection with agent.
        /// </summary>
        /// <param name="agentId">The Id of the checking agent.</param>
        /// <returns></returns>
        bool CheckConnection(Guid agentId);

    }
}
