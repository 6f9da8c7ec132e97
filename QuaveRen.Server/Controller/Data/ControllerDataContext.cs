/*
 * Defines the Entity Framework model for the controller database: entity classes for agents, cache
 * entries, configuration sections and licenses, plus the context that exposes them as sets. Each
 * entity keeps an enum-like value in a mapped byte column and exposes a NotMapped enum property
 * that casts to and from it, so queries filter on the byte while code reads the enum. The context
 * registers ControllerDbInitializer once per process before first use, and its model builder marks
 * the text columns as non-Unicode. Agents reference a License through ProductKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Data
{
    [Table("Agent")]
    public class Agent
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Stored byte behind Status; queries must compare against this column because Status has
        /// no column of its own.
        /// </summary>
        public byte AgentStatus { get; set; }

        /// <summary>
        /// Must be non-null when saved, but an empty string passes validation; at most 32
        /// characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [StringLength(32)]
        public string AgentVersion { get; set; }

        [StringLength(255)]
        public string AgentHost { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(8000)]
        public string RunnerMexEndpoint { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(8000)]
        public string DiagnosticMexEndpoint { get; set; }

        /// <summary>
        /// Named like License's key, so by convention it is the foreign key to License; null leaves
        /// the agent without a license.
        /// </summary>
        [StringLength(24)]
        public string ProductKey { get; set; }
        
        public virtual License License { get; set; }

        /// <summary>
        /// The cast does not check the byte, so a stored value outside the enum's members comes
        /// back as an unnamed AgentStatus rather than failing.
        /// </summary>
        [NotMapped]
        internal AgentStatus Status
        {
            get
            {
                return (AgentStatus)AgentStatus;
            }
            set
            {
                AgentStatus = (byte)value;
            }
        }
    }

    [Table("Cache")]
    public class Cache
    {
        [Key]
        public long Id { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(255)]
        public string Key { get; set; }

        public Guid AgentId { get; set; }

        public DateTime ExpirationTime { get; set; }

        public byte Priority { get; set; }

        /// <summary>
        /// Same byte-backed pattern as Agent.Status; because it is not mapped it cannot appear
        /// inside LINQ-to-Entities queries.
        /// </summary>
        [NotMapped]
        internal CacheItemPriority CachePriority
        {
            get
            {
                return (CacheItemPriority)Priority;
            }
            set
            {
                Priority = (byte)value;
            }
        }
    }

    [Table("Configuration")]
    public class Configuration
    {
        [Key]
        public byte ConfigurationSection { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(8000)]
        public string Settings { get; set; }
        
        /// <summary>
        /// ConfigurationSection is both the key and the section id, so the table holds at most one
        /// Settings row per section.
        /// </summary>
        [NotMapped]
        internal ConfigurationSection Section
        {
            get
            {
                return (ConfigurationSection)ConfigurationSection;
            }
            set
            {
                ConfigurationSection = (byte)value;
            }
        }
    }

    public class ControllerDataContext : DbContext
    {
        /// <summary>
        /// A static constructor runs once before the first context is created, so the initializer
        /// is registered once per process and Entity Framework runs it on first use of the
        /// database.
        /// </summary>
        static ControllerDataContext()
        {
            Database.SetInitializer(new ControllerDbInitializer());
        }

        public ControllerDataContext()
            : base("name=ControllerDataContext")
        {
            // Sets a process-wide environment variable that the SQLite Entity Framework provider
            // reads when building its manifest, asking for Guid values to be stored as binary;
            // every context in the process shares this one value.
            Environment.SetEnvironmentVariable("AppendManifestToken_SQLiteProviderManifest", ";BinaryGUID=True;");
        }

        public virtual DbSet<ControllerDbVersion> DbVersions { get; set; }
        public virtual DbSet<Agent> Agent { get; set; }
        public virtual DbSet<Cache> Cache { get; set; }
        public virtual DbSet<Configuration> Configuration { get; set; }
        public virtual DbSet<License> License { get; set; }

        /// <summary>
        /// Marks each listed string column as non-Unicode (VARCHAR rather than NVARCHAR); the
        /// length limits come from the StringLength attributes on the entities.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Agent>()
                .Property(e => e.AgentVersion)
                .IsUnicode(false);

            modelBuilder.Entity<Agent>()
                .Property(e => e.AgentHost)
                .IsUnicode(false);

            modelBuilder.Entity<Agent>()
                .Property(e => e.RunnerMexEndpoint)
                .IsUnicode(false);

            modelBuilder.Entity<Agent>()
                .Property(e => e.DiagnosticMexEndpoint)
                .IsUnicode(false);

            modelBuilder.Entity<Agent>()
                .Property(e => e.ProductKey)
                .IsUnicode(false);

            modelBuilder.Entity<Cache>()
                .Property(e => e.Key)
                .IsUnicode(false);

            modelBuilder.Entity<Configuration>()
                .Property(e => e.Settings)
                .IsUnicode(false);

            modelBuilder.Entity<License>()
                .Property(e => e.ProductKey)
                .IsUnicode(false);

            modelBuilder.Entity<License>()
                .Property(e => e.ActivationNumber)
                .IsUnicode(false);

            modelBuilder.Entity<License>()
                .Property(e => e.LicenseKey)
                .IsUnicode(false);
        }
    }

    [Table("License")]
    public class License
    {
        /// <summary>
        /// Starts with an empty Agent collection so agents can be added to a new License without a
        /// null check.
        /// </summary>
        public License()
        {
            Agent = new HashSet<Agent>();
        }

        /// <summary>
        /// The product key is the primary key, so each product key has at most one license row.
        /// </summary>
        [Key]
        [StringLength(24)]
        public string ProductKey { get; set; }

        [Required]
        [StringLength(24)]
        public string ActivationNumber { get; set; }

        [Required]
        [StringLength(28)]
        public string LicenseKey { get; set; }

        public virtual ICollection<Agent> Agent { get; set; }
    }
}
