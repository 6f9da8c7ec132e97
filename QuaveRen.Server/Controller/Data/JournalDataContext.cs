/*
 * Defines the Entity Framework model for the journal database: jobs keyed by accession code, their
 * tasks, job entries scheduled against them, and requests recorded against each entry. Each byte
 * status or priority column has a NotMapped enum property that casts to and from it. The context
 * registers JournalDbMigrator once per process, and its model builder makes every parent link
 * required with cascade delete turned off, so dependents have to be removed before the row they
 * point at.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Controller.Data
{
    [Table("Job")]
    public class Job
    {
        public Job()
        {
            JobEntries = new HashSet<JobEntry>();
            Tasks = new HashSet<Task>();
        }

        /// <summary>
        /// A string key supplied by the caller; Task and JobEntry point back to it through their
        /// own AccessionCode.
        /// </summary>
        [Key]
        public string AccessionCode { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(32)]
        public string AccessionHash { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(8000)]
        public string AccessionString { get; set; }

        /// <summary>
        /// A MaxLength of int.MaxValue lifts the length limit; Required only insists the array is
        /// non-null, since AllowEmptyStrings affects strings alone.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(2147483647)]
        public byte[] Data { get; set; }

        public virtual ICollection<JobEntry> JobEntries { get; set; }

        public virtual ICollection<Task> Tasks { get; set; }
    }
    [Table("Task")]
    public class Task
    {
        public Task()
        {
            TaskEntries = new HashSet<TaskEntry>();
        }

        [Key]
        public long Id { get; set; }

        /// <summary>
        /// Named like Job's key, so by convention it is the foreign key to Job; the model builder
        /// makes the link required.
        /// </summary>
        [StringLength(128)]
        public string AccessionCode { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(2147483647)]
        public byte[] Data { get; set; }

        public virtual Job Job { get; set; }

        public virtual ICollection<TaskEntry> TaskEntries { get; set; }
    }

    [Table("JobEntry")]
    public class JobEntry
    {
        public JobEntry()
        {
            JobRequests = new HashSet<JobRequest>();
            TaskEntries = new HashSet<TaskEntry>();
        }

        [Key]
        public Guid Id { get; set; }

        [StringLength(128)]
        public string AccessionCode { get; set; }

        /// <summary>
        /// Byte storage behind Priority; queries must use this column because Priority is not
        /// mapped.
        /// </summary>
        public byte JobEntryPriority { get; set; }

        public DateTime ScheduledTime { get; set; }

        /// <summary>
        /// Byte storage behind Status, with the same rule for queries.
        /// </summary>
        public byte JobEntryStatus { get; set; }

        [MaxLength(2147483647)]
        public byte[] Details { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }
        public virtual Job Job { get; set; }
        public virtual ICollection<JobRequest> JobRequests { get; set; }

        public virtual ICollection<TaskEntry> TaskEntries { get; set; }

        /// <summary>
        /// The casts do not check the stored byte, so values outside JobEntryPriority's members
        /// come back unnamed rather than failing.
        /// </summary>
        [NotMapped]
        internal JobEntryPriority Priority
        {
            get
            {
                return (JobEntryPriority)JobEntryPriority;
            }
            set
            {
                JobEntryPriority = (byte)value;
            }
        }

        [NotMapped]
        internal JobEntryStatus Status
        {
            get
            {
                return (JobEntryStatus)JobEntryStatus;
            }
            set
            {
                JobEntryStatus = (byte)value;
            }
        }
    }

    [Table("JobRequest")]
    public class JobRequest
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Foreign key to JobEntry by naming convention; the link is required and not cascaded on
        /// delete.
        /// </summary>
        public Guid JobEntryId { get; set; }

        public byte JobRequestStatus { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public virtual JobEntry JobEntry { get; set; }

        [NotMapped]
        internal JobRequestStatus Status
        {
            get { return (JobRequestStatus)JobRequestStatus; }
            set { JobRequestStatus = (byte)value; }
        }
    }
    public class JournalDataContext : DbContext
    {
        static JournalDataContext()
        {
            Database.SetInitializer(new JournalDbMigrator());
        }

        public JournalDataContext()
            : base("name=JournalDataContext")
        {
            // Same process-wide setting as the controller context, so both databases store Guid
            // keys the same way.
            Environment.SetEnvironmentVariable("AppendManifestToken_SQLiteProviderManifest", ";BinaryGUID=True;");
        }

        public virtual DbSet<DBVersion> DbVersions { get; set; }
        public virtual DbSet<Job> Jobs { get; set; }
        public virtual DbSet<JobEntry> JobEntries { get; set; }
        public virtual DbSet<JobRequest> JobRequests { get; set; }
        public virtual DbSet<Task> Tasks { get; set; }
        public virtual DbSet<TaskEntry> TaskEntries { get; set; }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Job>()
                .Property(e => e.AccessionCode)
                .IsUnicode(false);

            modelBuilder.Entity<Job>()
                .Property(e => e.AccessionHash)
                .IsUnicode(false);

            modelBuilder.Entity<Job>()
                .Property(e => e.AccessionString)
                .IsUnicode(false);

            // WithRequired makes JobEntry.Job mandatory, and WillCascadeOnDelete(false) means
            // deleting a Job does not remove its entries, so they must be deleted first.
            modelBuilder.Entity<Job>()
                .HasMany(e => e.JobEntries)
                .WithRequired(e => e.Job)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<Job>()
                .HasMany(e => e.Tasks)
                .WithRequired(e => e.Job)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<JobEntry>()
                .Property(e => e.AccessionCode)
                .IsUnicode(false);

            // The same required, non-cascading rule applies to an entry's requests and its task
            // entries.
            modelBuilder.Entity<JobEntry>()
                .HasMany(e => e.JobRequests)
                .WithRequired(e => e.JobEntry)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<JobEntry>()
                .HasMany(e => e.TaskEntries)
                .WithRequired(e => e.JobEntry)
                .WillCascadeOnDelete(false);

            modelBuilder.Entity<Task>()
                .Property(e => e.AccessionCode)
                .IsUnicode(false);

            // Task entries belong to both a Task and a JobEntry, each link required and each side
            // deleted separately.
            modelBuilder.Entity<Task>()
                .HasMany(e => e.TaskEntries)
                .WithRequired(e => e.Task)
                .WillCascadeOnDelete(false);
        }
    }
}
