#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
	/// <summary>
	/// Represents a recurrence set, which is a list of recurrence rules and dates.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public sealed class RecurrenceSet
	{
		#region Public properties

        /// <summary>
        /// Gets or sets the start date and time for the task series.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime StartDate { get; set; }

		/// <summary>
		/// Gets or sets an array of dates defining additional recurring dates. Array may be empty.
		/// </summary>
        [DataMember(IsRequired = true)]
        public DateTime[] RecurrenceDates { get; set; }

		/// <summary>
		/// Gets or sets an array of dates defining exceptions to the recurring pattern. Array may be empty.
		/// </summary>
        [DataMember(IsRequired = true)]
        public DateTime[] ExceptionDates { get; set; }

		/// <summary>
		/// Gets or sets an array of rules defining how the event recurs. Array may be empty.
		/// </summary>
        [DataMember(IsRequired = true)]
        public RecurrenceRule[] RecurrenceRules { get; set; }

		/// <summary>
		/// Gets or sets an array of rules defining a pattern for excluding certain dates from a recurring event or series of events. Array may be empty.
		/// </summary>
        [DataMember(IsRequired = true)]
        public RecurrenceRule[] ExceptionRules { get; set; }
		#endregion Public properties
	}
}
