namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Represents a schedule and a condition to be satisfied in order to apply a policy.
	/// </summary>
	public interface ISchedule {
		/// <summary>
		/// Gets or sets an enable flag.
		/// </summary>
		bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets an iCalendar-convertible representation of this schedule.
		/// </summary>
		RecurrenceSet RecurrenceSet { get; set; }
	}
}
