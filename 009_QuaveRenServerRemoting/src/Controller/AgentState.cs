#region Using directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Describes the current state of an agent.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class AgentState
	{
		#region Public properties

		/// <summary>
		/// Agent ID.
		/// </summary>
        [DataMember]
        public string Id { get; set; }

		/// <summary>
		/// Agent status.
		/// </summary>
        [DataMember]
        public AgentStatus Status { get; set; }

        /// <summary>
        /// Agent properties.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Properties { get; set; }
        
		#endregion Public properties
	}
}
