using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Represents a data context to manage a data storage which stores scheduled jobs and their settings.
    /// <remarks>This class can be marked as internal.</remarks>
    /// </summary>
    public class ScheduleDataContext : DbContext
    {
        /// <summary>
        /// Runs once per AppDomain, before any context of this type exists, so every instance is
        /// initialized through ScheduleDbMigrator.
        /// </summary>
        static ScheduleDataContext()
        {
            // Registers specific database initializer with these contexts.
            Database.SetInitializer(new ScheduleDbMigrator());
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduleDataContext" /> class by using the specified connection string.
        /// </summary>
        /// <param name="connectionString">The connection string to be used.</param>
        public ScheduleDataContext(string connectionString)
            : base(connectionString)
        {
            // This variable is process-wide, so it affects every SQLite connection the provider
            // opens in this process, not just this context. BinaryGUID=True makes Guid values go
            // through the SQLite provider as binary, and the stored format has to match that for
            // reads and writes to agree. It is set on every construction, before the first query
            // or save builds the model.
            Environment.SetEnvironmentVariable("AppendManifestToken_SQLiteProviderManifest", ";BinaryGUID=True;");
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduleDataContext" /> class by using the default connection string.
        /// </summary>
        public ScheduleDataContext()
            : this("name=ScheduleDataContext")
        {
        }

        /// <summary>
        /// Gets or sets data set of <see cref="CachePolicy"/>
        /// </summary>
        public virtual DbSet<CachePolicy> CachePolicies { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="Distribution"/>
        /// </summary>
        public virtual DbSet<Distribution> Distributions { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="JobEntryTemplate"/>
        /// </summary>
        public virtual DbSet<JobEntryTemplate> JobEntryTemplates { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="Policy"/>
        /// </summary>
        public virtual DbSet<Policy> Policies { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="Schedule"/>
        /// </summary>
        public virtual DbSet<Schedule> Schedules { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="ScheduleLog"/>
        /// </summary>
        public virtual DbSet<ScheduleLog> ScheduleLogs { get; set; }

        /// <summary>
        /// Gets or sets data set of <see cref="DBVersion"/>
        /// </summary>
        public virtual DbSet<DBVersion> DBVersions { get; set; }

        /// <summary>
        /// Overrides the <see cref="DbContext"/> method
        /// </summary>
        /// <param name="modelBuilder">The builder passed into method</param>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // IsUnicode(false) maps these string properties to non-Unicode columns. Changing one
            // of them changes the model the stored schema is checked against.
            modelBuilder.Entity<JobEntryTemplate>()
                .Property(e => e.AccessionCode)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.TargetId)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.ParentId)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.Name)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.CreatedBy)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.ModifiedBy)
                .IsUnicode(false);

            modelBuilder.Entity<Policy>()
                .Property(e => e.SharedPolicyTemplateId)
                .IsUnicode(false);

            // Schedule to ScheduleLog is one to zero-or-one. ScheduleLog is the dependent side, so
            // its key ScheduleId is also the foreign key to its Schedule. This is why ScheduleId
            // is not database-generated.
            modelBuilder.Entity<Schedule>()
                .HasOptional(e => e.ScheduleLog)
                .WithRequired(e => e.Schedule);
        }

        /// <summary>
        /// Adds the policy and all related objects.
        /// </summary>
        /// <param name="policy">The policy to add.</param>
        public void AddPolicy(Policy policy)
        {
            // Each related object that is present is added to its own set. Null navigations are
            // skipped, so a policy without a schedule, distribution, cache policy or template is
            // accepted.
            if (policy.Schedule != null)
            {
                Schedules.Add(policy.Schedule);
            }
            if (policy.Distribution != null)
            {
                Distributions.Add(policy.Distribution);
            }
            if (policy.CachePolicy != null)
            {
                CachePolicies.Add(policy.CachePolicy);
            }
            if (policy.JobEntryTemplate != null)
            {
                JobEntryTemplates.Add(policy.JobEntryTemplate);
            }
            // The policy is added last, after the objects it refers to. Nothing reaches the
            // database until SaveChanges.
            Policies.Add(policy);
        }

        /// <summary>
        /// Deletes the policy and all related objects.
        /// </summary>
        /// <param name="policy">The policy to delete.</param>
        public void DeletePolicy(Policy policy)
        {
            // Remove only marks entities as deleted in the change tracker. The order of the DELETE
            // statements is worked out at SaveChanges from the relationships, not from the order
            // of these calls. The related objects go first: removing the policy clears its
            // navigation properties, which would then read null.
            // Only related objects reachable through the navigation properties at this point are
            // removed. A null navigation is skipped.
            if (policy.Schedule != null)
            {
                Schedules.Remove(policy.Schedule);
            }
            if (policy.Distribution != null)
            {
                Distributions.Remove(policy.Distribution);
            }
            if (policy.CachePolicy != null)
            {
                CachePolicies.Remove(policy.CachePolicy);
            }
            if (policy.JobEntryTemplate != null)
            {
                JobEntryTemplates.Remove(policy.JobEntryTemplate);
            }
            Policies.Remove(policy);
        }

        /// <summary>
        /// Applies changes that come from client application to local object
        /// </summary>
        /// <param name="cachePolicy">The <see cref="CachePolicy"/> object with actual data.</param>
        public void ApplyCachePolicyChanges(CachePolicy cachePolicy)
        {
            // contain explicit link to the entityset in case of user extended this context and redefined <see cref="DbContext.DbSet{TEntity}"/>
            ((IObjectContextAdapter)this).ObjectContext.ApplyCurrentValues("CachePolicies", cachePolicy);
        }

        /// <summary>
        /// Applies changes that come from client application to local object
        /// </summary>
        /// <param name="distribution">The <see cref="Distribution"/> object with actual data.</param>
        public void ApplyDistributionChanges(Distribution distribution)
        {
            // contain explicit link to the entityset in case of user extended this context and redefined <see cref="DbContext.DbSet{TEntity}"/>
            ((IObjectContextAdapter)this).ObjectContext.ApplyCurrentValues("Distributions", distribution);
        }

        /// <summary>
        /// Applies changes that come from client application to local object
        /// </summary>
        /// <param name="jobEntryTemplate">The <see cref="JobEntryTemplate"/> object with actual data.</param>
        public void ApplyJobEntryTemplateChanges(JobEntryTemplate jobEntryTemplate)
        {
            // contain explicit link to the entityset in case of user extended this context and redefined <see cref="DbContext.DbSet{TEntity}"/>
            ((IObjectContextAdapter)this).ObjectContext.ApplyCurrentValues("JobEntryTemplates", jobEntryTemplate);
        }

        /// <summary>
        /// Applies changes that come from client application to local object
        /// </summary>
        /// <param name="policy">The <see cref="Policy"/> object with actual data.</param>
        public void ApplyPolicyChanges(Policy policy)
        {
            // contain explicit link to the entityset in case of user extended this context and redefined <see cref="DbContext.DbSet{TEntity}"/>
            ((IObjectContextAdapter)this).ObjectContext.ApplyCurrentValues("Policies", policy);
        }

        /// <summary>
        /// Applies changes that come from client application to local object
        /// </summary>
        /// <param name="schedule">The <see cref="Schedule"/> object with actual data.</param>
        public void ApplyScheduleChanges(Schedule schedule)
        {
            // contain explicit link to the entityset in case of user extended this context and redefined <see cref="DbContext.DbSet{TEntity}"/>
            ((IObjectContextAdapter)this).ObjectContext.ApplyCurrentValues("Schedules", schedule);
        }
    }
}
