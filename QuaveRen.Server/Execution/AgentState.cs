#region Using directives

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Execution
{
	/// <summary>
	/// Describes the current state of an agent.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class AgentState
	{
		public AgentState(Guid id, AgentStatus status)
			: this(id, status, new Dictionary<string, string>())
		{
		}

		/// <summary>
		/// Keeps the given dictionary, so properties added to it later belong to this state.
		/// </summary>
		public AgentState(Guid id, AgentStatus status, IDictionary<string, string> properties)
		{
			Id = id;
			Status = status;
			Properties = properties;
		}

		#region Public properties

		/// <summary>
		/// Agent ID.
		/// </summary>
        [DataMember]
        public Guid Id { get; set; }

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

		public string this[string key]
		{
			get { return Properties[key]; }
			set { Properties[key] = value; }
		}

		public bool TryGetValue(string key, out string value)
		{
			return Properties.TryGetValue(key, out value);
		}
	}
}
