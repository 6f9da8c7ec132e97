using System;
using System.Linq;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Controller.Execution
{
    internal interface IAgentRegistry
    {
        /// <summary>
        /// Callers compose a query over registrations. The result is whatever the delegate returns.
        /// </summary>
        TResult Query<TResult>(Func<IQueryable<AgentRegistration>, TResult> query);

        /// <summary>
        /// Raised when a registration is added. CacheController does not subscribe to it.
        /// </summary>
        event Action<AgentRegistration> Added;

        /// <summary>
        /// Happens when agent is initialized.
        /// </summary>
        event Action<AgentRegistration> Ready;

        /// <summary>
        /// Happens when agent is closed normally.
        /// </summary>
        event Action<AgentRegistration> ShuttedDown;

        /// <summary>
        /// Happens when the registration is removed.
        /// </summary>
        event Action<AgentRegistration> Removed;
    }
}
