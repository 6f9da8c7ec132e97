#region Using directives
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Represents semantic model draft information.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class SemanticModelDraftDescription : Description
    {
		#region Public properties

        /// <summary>
        /// Gets or sets name of the user associated with the draft model.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string User { get; set; }
        
		#endregion Public properties
    }
}
