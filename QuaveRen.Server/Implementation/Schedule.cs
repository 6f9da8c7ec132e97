using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Represents a schedule object used to define scheduling properties.
    /// </summary>
    public class Schedule : ISchedule
    {
        /// <summary>
        /// Gets or sets a boolean indicating whether the entity requesting schedule enabling/disabling is enabled or not.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets RecurrenceSet definition for this schedule.
        /// </summary>
        public RecurrenceSet RecurrenceSet { get; set; }
    }
}
