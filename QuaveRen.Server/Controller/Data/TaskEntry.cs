using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// One run of a task for a job entry (journal database), with the columns of the designer
    /// class (JournalData.cs). Status is an enum view over the stored byte.
    /// </summary>
    [Table("TaskEntry")]
    public class TaskEntry
    {
        [Key]
        public Guid Id { get; set; }

        public byte TaskEntryStatus { get; set; }

        public Guid? Assignee { get; set; }

        public long? Percentage { get; set; }

        [MaxLength(int.MaxValue)]
        public byte[] Details { get; set; }

        public virtual JobEntry JobEntry { get; set; }

        public virtual Task Task { get; set; }

        [NotMapped]
        internal TaskEntryStatus Status
        {
            get { return (TaskEntryStatus)TaskEntryStatus; }
            set { TaskEntryStatus = (byte)value; }
        }
    }
}
