using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	/// Represents common schedule interface.
	/// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public class Schedule : ISchedule
	{
		/// <summary>
		/// Gets or sets a flag that determines whether the schedule is enabled.
		/// </summary>
		[DataMember]
		public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets a set of recurrence rules.
		/// </summary>
		[DataMember]
		public RecurrenceSet RecurrenceSet { get; set; }
	}
}
