namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Specifies a type of a <see cref="ISchedule"/>.
	/// </summary>
	public enum ScheduleType {
		/// <summary>
		/// No schedule type is selected.
		/// </summary>
		Unselected = 0,
		/// <summary>
		/// A policy is applied during document rendering process. If a policy fails, the document is still rendered.
		/// </summary>
		Render,
		/// <summary>
		/// A policy is applied after document has been rendered. If a policy fails, a user is notified.
		/// </summary>
		Print
	}
}
