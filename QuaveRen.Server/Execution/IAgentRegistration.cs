using System;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Represents a registered agent.
    /// </summary>
    /// <remarks><threadsafety>All members are thread-safe.</threadsafety></remarks>
    public interface IAgentRegistration
    {
        /// <summary>
        /// Gets identifier of the registration.
        /// </summary>
        Guid Id { get; }
    }
}
