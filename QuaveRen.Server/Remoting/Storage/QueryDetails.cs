#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Provides request parameters for searching the storage.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class QueryDetails
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the filters.
		/// </summary>
        [DataMember(IsRequired = true)]
        public Filter[] Filter { get; set; }
        
		#endregion Public properties
	}
}
