#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Defines a schedule.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class Schedule
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the flag specifying whether execution is enabled for a schedule.
		/// </summary>
        [DataMember]
        public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets a recurrence set which defines recurring execution for a schedule.
		/// </summary>
        [DataMember]
        public RecurrenceSet RecurrenceSet { get; set; }
        
		#endregion Public properties
	}
}
