#region Using directives
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents a resource version.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ResourceDescription : Description
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the MIME type of the resource.
		/// </summary>
        [DataMember(IsRequired = true)]
        public string MIMEType { get; set; }
        
		#endregion Public properties
	}
}
