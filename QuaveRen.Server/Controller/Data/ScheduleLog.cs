using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents a class stores information about the last used occurrence of a schedule. This class can be marked as internal.
    /// </summary>
    [Table("ScheduleLog")]
    public class ScheduleLog
    {
        /// <summary>
        /// Gets or sets a unique identifier for this schedule.
        /// <remarks>You can set this property, use it to find a schedule to remove or modify.</remarks>
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long ScheduleId { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether the schedule item is currently used for arrangement of schedule.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the last occurrence of the schedule.
        /// </summary>
        public DateTime LastOccurrence { get; set; }

        /// <summary>
        /// Gets or sets the counter of occurrences that have been already executed.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Gets or sets a byte array which contains data.
        /// </summary>
        [MaxLength(int.MaxValue)]
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets a scheduled job information to log.
        /// </summary>
        public virtual Schedule Schedule { get; set; }
    }
}
