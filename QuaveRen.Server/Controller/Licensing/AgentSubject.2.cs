/*
 * Wraps an AgentRegistration so licensing code can read the agent's Id, a Name made from that Id's
 * string form, and its AgentVersion; the constructor rejects a null registration with
 * ArgumentNullException.
 */
using System;
using QuaveRen.Server.Controller.Execution;
namespace QuaveRen.Server.Controller.Licensing
{
    internal class AgentSubject
    {
        private readonly AgentRegistration _agent;

        internal AgentSubject(AgentRegistration agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException("agent");
            }
            _agent = agent;
        }
        public Guid Id
        {
            get { return _agent.Id; }
        }

        public string Name
        {
            get { return _agent.Id.ToString(); }
        }

        public string Version
        {
            get { return _agent.AgentVersion; }
        }
    }
}
