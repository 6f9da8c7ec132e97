/*
 * Holds a snapshot of an agent's properties as a string dictionary, along with the agent's
 * identifier and status. The inherited Dictionary TryGetValue fulfils the IAgentState lookup
 * without contacting the agent. Id and status are fixed at construction.
 */
namespace QuaveRen.Server.Remoting
{
    public class RemoteAgentState :
        System.Collections.Generic.Dictionary<string, string>,
        QuaveRen.Server.Execution.IAgentState
    {
        private readonly System.Guid _id;
        private readonly QuaveRen.Server.Execution.AgentStatus _status;

        /// <summary>
        /// Leaves Id as Guid.Empty and Status at the enum's zero value, with no entries.
        /// </summary>
        public RemoteAgentState()
        {
        }

        public RemoteAgentState(System.Guid id, QuaveRen.Server.Execution.AgentStatus status)
        {
            _id = id;
            _status = status;
        }

        /// <summary>
        /// Copies the given entries into this dictionary; a null properties argument makes the base
        /// constructor throw.
        /// </summary>
        public RemoteAgentState(
            System.Guid id, 
            QuaveRen.Server.Execution.AgentStatus status, 
            System.Collections.Generic.IDictionary<string, string> properties) :
            base(properties)
        {
            _id = id;
            _status = status;
        }

        #region Implementation of IAgentState

        /// <summary>
        /// Gets identifier of the agent this state relates to.
        /// </summary>
        public System.Guid Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Gets status of the agent this state relates to.
        /// </summary>
        public QuaveRen.Server.Execution.AgentStatus Status
        {
            get { return _status; }
        }

        #endregion
    }
}
