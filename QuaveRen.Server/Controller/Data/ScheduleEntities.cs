/*
 * Entity classes mapped by data annotations to the schedule database tables: a Policy row carries
 * audit fields and optional links to its schedule, distribution, cache policy and job entry
 * template, and those rows keep their settings mostly as byte arrays. CachePolicy and
 * JobEntryTemplate each add an unmapped enum property that reads and writes the stored byte
 * column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuaveRen.Server.Controller.Data
{
    // The rows of the schedule database (ScheduleDataContext), with the columns the designer
    // classes (ScheduleData.Designer.cs) list and the ones the code added later (Policy.ParentId).

    /// <summary>
    /// One row holds the schema version of the schedule and journal databases.
    /// </summary>
    [Table("DBVersion")]
    public class DBVersion
    {
        /// <summary>
        /// The version number is written by the code, not generated by the database, so the caller
        /// must supply it.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Version { get; set; }
    }

    [Table("Policy")]
    public class Policy
    {
        /// <summary>
        /// Ids are Guids chosen by the caller; the database does not generate them.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }

        /// <summary>
        /// Empty strings pass validation but null does not; the same holds for Name, CreatedBy and
        /// ModifiedBy.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public string TargetId { get; set; }

        /// <summary>
        /// Unlike TargetId, ParentId has no Required attribute, so it may be null.
        /// </summary>
        [StringLength(256)]
        public string ParentId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public string Name { get; set; }

        public DateTime CreationDate { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public string CreatedBy { get; set; }

        public DateTime ModifiedDate { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public string ModifiedBy { get; set; }

        public long Type { get; set; }

        [StringLength(256)]
        public string SharedPolicyTemplateId { get; set; }

        public virtual Schedule Schedule { get; set; }

        public virtual Distribution Distribution { get; set; }

        public virtual CachePolicy CachePolicy { get; set; }

        public virtual JobEntryTemplate JobEntryTemplate { get; set; }
    }

    [Table("Schedule")]
    public class Schedule
    {
        [Key]
        public long Id { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// MaxLength(int.MaxValue) lifts the length cap, so the serialized recurrence set may be
        /// any size; null fails validation.
        /// </summary>
        [Required]
        [MaxLength(int.MaxValue)]
        public byte[] RecurrenceSet { get; set; }

        public virtual ScheduleLog ScheduleLog { get; set; }
    }

    [Table("Distribution")]
    public class Distribution
    {
        [Key]
        public long Id { get; set; }

        [Required]
        [MaxLength(int.MaxValue)]
        public byte[] Methods { get; set; }
    }

    [Table("CachePolicy")]
    public class CachePolicy
    {
        [Key]
        public long Id { get; set; }

        public byte CacheItemPriority { get; set; }

        public long? AbsoluteExpirationAppendage { get; set; }

        public long? SlidingExpiration { get; set; }

        /// <summary>
        /// Not stored: it casts the byte column to and from the enum, so only enum values 0 to 255
        /// survive a round trip; 300, for example, would be saved as 44.
        /// </summary>
        [NotMapped]
        internal QuaveRen.Server.Caching.CacheItemPriority Priority
        {
            get { return (QuaveRen.Server.Caching.CacheItemPriority)CacheItemPriority; }
            set { CacheItemPriority = (byte)value; }
        }
    }

    [Table("JobEntryTemplate")]
    public class JobEntryTemplate
    {
        [Key]
        public long Id { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(128)]
        public string AccessionCode { get; set; }

        public byte JobEntryPriority { get; set; }

        [Required]
        [MaxLength(int.MaxValue)]
        public byte[] Data { get; set; }

        public int Version { get; set; }

        [NotMapped]
        internal QuaveRen.Server.Journal.JobEntryPriority Priority
        {
            get { return (QuaveRen.Server.Journal.JobEntryPriority)JobEntryPriority; }
            set { JobEntryPriority = (byte)value; }
        }
    }
}
