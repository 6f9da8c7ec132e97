/*
 * Converts agent registrations between the wire contract, which carries a string id, and the
 * in-process Guid id; new Guid throws on null or malformed strings.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Controller.Remoting
{
    internal static class AgentReceptionExtension
    {
        public static RemoteAgentRegistration FromDataContract(this AgentRegistration registration)
        {
            return new RemoteAgentRegistration(new Guid(registration.Id));
        }

        public static AgentRegistration ToDataContract(this IAgentRegistration registration)
        {
            return new AgentRegistration {Id = registration.Id.ToString()};
        }
    }
}
