#region Using directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents a resource.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class Resource
	{
		#region Public properties

		/// <summary>
		/// Gets or sets resource type.
		/// </summary>
        [DataMember]
        public ResourceType Type { get; set; }

		/// <summary>
		/// Gets or sets resource identifier.
		/// </summary>
        [DataMember]
        public string Identifier { get; set; }

        /// <summary>
        /// Gets or sets resource metadata.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> MetaData { get; set; }
        
		#endregion Public properties
	}
}
