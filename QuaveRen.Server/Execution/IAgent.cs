using System;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// Provides methods to check DemandIO agent.
    /// </summary>
    /// <remarks><threadsafety>Thread-safe.</threadsafety></remarks>
    public interface IAgent
    {
        /// <summary>
        /// Checks connection to DemandIO web site.
        /// </summary>
        /// <exception cref="ArgumentException">DemandIO agent is no longer available.</exception>
        void CheckConnection();
    }
}
