#region Using directives
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents a shared policy template.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class SharedPolicyTemplateDescription : Description
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the description of the template.
		/// </summary>
        [DataMember]
        public string DescriptionText { get; set; }

		/// <summary>
		/// Gets or sets the number of schedules using the template.
		/// </summary>
        [DataMember(IsRequired = true)]
        public int ScheduleCount { get; set; }
        
		#endregion Public properties
	}
}
