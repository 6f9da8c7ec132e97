namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Read-only snapshot of an agent; RemoteAgentState meets TryGetValue through its Dictionary
    /// base.
    /// </summary>
    public interface IAgentState
    {
        /// <summary>
        /// Agent identifier.
        /// </summary>
        System.Guid Id { get; }

        /// <summary>
        /// Agent status.
        /// </summary>
        AgentStatus Status { get; }

        /// <summary>
        /// Gets a value associated with a key in current snapshot. The method doesn't make a call to agent.
        /// </summary>
        /// <param name="key">A key.</param>
        /// <param name="value">A value to be returned. Set to <c>null</c> if a key is not found.</param>
        /// <returns><c>true</c> if key is found; otherwise, <c>false</c>.</returns>
        bool TryGetValue(string key, out string value);
    }
}
