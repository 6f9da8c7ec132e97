#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents recurrence rule termination by count.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public sealed class TerminationByCount : Termination
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the number of recurrences after which the recurrence rule will terminate.
		/// </summary>
        [DataMember]
        public int Value { get; set; }

		#endregion Public properties
	}
}
