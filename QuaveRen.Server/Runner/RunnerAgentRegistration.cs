/*
 * Provides the single registration object for the local runner; its Id is read from
 * Settings.AgentId on each access rather than captured once.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner
{
    sealed class RunnerAgentRegistration: IAgentRegistration
    {
        public static readonly IAgentRegistration Instance = new RunnerAgentRegistration();
        RunnerAgentRegistration()
        {
        }

        #region IAgentRegistration Members

        public Guid Id
        {
            get
            {
                return Settings.AgentId;
            }
        }

        #endregion IAgentRegistration Members
    }
}
