#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents recurrence rule termination by end date.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public sealed class TerminationByEndDate : Termination
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the not-inclusive date after which the recurrence rule will terminate.
		/// This is a local date/time.
		/// When compared against dates with time zone information, the value is converted to a UTC value before comparison.
		/// The local date/time is then determined to be less than, later, or equal to the date/time that has time zone information.
		/// </summary>
        [DataMember]
        public DateTime Value { get; set; }

		#endregion Public properties
	}
}
