using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	/// Represents union of recurrence and exception rules.
	/// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public sealed class RecurrenceSet
	{
		/// <summary>
		/// Gets or sets a start date.
		/// Used for rule evaluation when the <see cref="DateTime.Kind"/> of <see cref="RecurrenceRule.Termination"/> is set to <see cref="DateTimeKind.Local"/>.
		/// </summary>
		[DataMember(IsRequired = true)]
		public DateTime StartDate { get; set; }

		/// <summary>
		/// Gets or sets a list of recurrence dates.
		/// </summary>
		[DataMember(IsRequired = true)]
		public DateTime[] RecurrenceDates { get; set; }

		/// <summary>
		/// Gets or sets a list of exception dates.
		/// </summary>
		[DataMember(IsRequired = true)]
		public DateTime[] ExceptionDates { get; set; }

		/// <summary>
		/// Gets or sets a list of recurrence rules.
		/// </summary>
		[DataMember(IsRequired = true)]
		public RecurrenceRule[] RecurrenceRules { get; set; }

		/// <summary>
		/// Gets or sets a list of exception rules.
		/// </summary>
		[DataMember(IsRequired = true)]
		public RecurrenceRule[] ExceptionRules { get; set; }
	}
}
