using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Execution
{
    /// <summary>
    /// The controller did not register this agent when asked to.
    /// </summary>
    [Serializable]
    public class AgentIsNotRegisteredException : Exception
    {
        public AgentIsNotRegisteredException()
            : base("The agent is not registered with the controller.")
        {
        }

        protected AgentIsNotRegisteredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
