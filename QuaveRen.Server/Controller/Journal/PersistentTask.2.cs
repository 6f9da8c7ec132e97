/*
 * Wraps a task definition with its raw bytes and an optional execution policy for storage in the
 * journal. A task is made either from a live definition, whose bytes and accession it reads, or
 * from stored bytes that TaskDefinitionExtensions.FromData turns back into a definition. When a
 * scheduler is supplied and the definition is a RenderReportTask, CreateTaskPolicy asks the
 * scheduler for the report's cache and distribution settings. It turns them into a TaskPolicy
 * whose expiration is anchored at the given origin time.
 */
using System;
using System.Linq;
using QuaveRen.Core;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensibility.Configuration;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Common;

namespace QuaveRen.Server.Controller.Journal {
    /// <summary>
    /// The fields are set only by the private constructor, so Policy, Definition and GetData return
    /// what the chosen Create overload supplied.
    /// </summary>
    internal class PersistentTask : IPersistentTask {
        private readonly ITaskPolicy _policy;
        private readonly ITaskDefinition _definition;
        private readonly byte[] _data;

        private PersistentTask(ITaskPolicy policy, ITaskDefinition definition, byte[] data) {
            this._policy = policy;
            this._definition = definition;
            this._data = data;
        }

        /// <summary>
        /// Creates a persistent task.
        /// </summary>
        /// <param name="definition">The task definition.</param>
        /// <param name="scheduler">The resource scheduler.</param>
        /// <param name="cacheOrigin">The origin time for expiration calculations.</param>
        /// <param name="taskAccession">The AccessionString of the task for job indexing</param>
        /// <returns>The persistent task.</returns>
        public static PersistentTask Create(ITaskDefinition definition, IScheduler scheduler, DateTime cacheOrigin, out string taskAccession) {
            byte[] data = definition.GetData();
            // The out value is the definition's own accession; PersistentJob concatenates these
            // across a job's tasks.
            taskAccession = definition.GetAccession();
            ITaskPolicy policy = null;

            // Only RenderReportTask definitions get a policy; every other kind is stored with a
            // null Policy.
            if (definition is RenderReportTask) {
                policy = CreateTaskPolicy(taskAccession, definition as RenderReportTask, scheduler, cacheOrigin);
            }

            return new PersistentTask(policy, definition, data);
        }

        /// <summary>
        /// Creates the persistent task.
        /// </summary>
        /// <param name="accessionCode">The accession code.</param>
        /// <param name="data">The data.</param>
        /// <param name="scheduler">The scheduler.</param>
        /// <param name="cacheOrigin">Expiration origin.</param>
        /// <returns>The persistent task.</returns>
        public static PersistentTask Create(string accessionCode, byte[] data, IScheduler scheduler, DateTime cacheOrigin) {
            ITaskPolicy policy = null;
            // The definition is rebuilt from the stored bytes, and those same bytes are kept as
            // the task's data.
            var definition = TaskDefinitionExtensions.FromData(accessionCode, data);

            if (definition is RenderReportTask) {
                policy = CreateTaskPolicy(accessionCode, definition as RenderReportTask, scheduler, cacheOrigin);
            }

            return new PersistentTask(policy, definition, data);
        }

        /// <summary>
        /// Creates the persistent task.
        /// </summary>
        /// <param name="accessionCode">The accession code.</param>
        /// <param name="data">The data.</param>
        /// <returns>The persistent task.</returns>
        public static PersistentTask Create(string accessionCode, byte[] data) {
            // No scheduler is available here, so even a RenderReportTask comes back with a null
            // policy.
            ITaskPolicy policy = null;
            var definition = TaskDefinitionExtensions.FromData(accessionCode, data);

            return new PersistentTask(policy, definition, data);
        }

        /// <summary>
        /// Gets the task policy.
        /// </summary>
        public ITaskPolicy Policy {
            get {
                return this._policy;
            }
        }

        /// <summary>
        /// Gets the task definition.
        /// </summary>
        public ITaskDefinition Definition {
            get {
                return this._definition;
            }
        }

        /// <summary>
        /// Gets the raw data of task.
        /// </summary>
        /// <returns>The data.</returns>
        public byte[] GetData() {
            return this._data;
        }

        /// <summary>
        /// Returns the same bytes the definition-based Create stores as the task's data.
        /// </summary>
        internal static byte[] CreateData(ITaskDefinition definition) {
            return definition.GetData();
        }

        private static ITaskPolicy CreateTaskPolicy(string accessionCode, ReportTask task, IScheduler scheduler, DateTime cacheOrigin) {
            // The report name is the part of ReportId before its first '.', so "Sales.Monthly"
            // becomes "Sales"; a null ReportId stays null and is passed to the query as is.
            string reportName = task.ReportId != null ? task.ReportId.Split('.')[0] : task.ReportId;
            var queryResult = scheduler.Select(new AccessionCodePolicyQuery(reportName, accessionCode));

            ICachePolicy cachePolicyDefinition;

            // A missing query result or missing cache policy falls back to Normal priority with
            // the configured default absolute expiration; a result with only a null CachePolicy
            // can still supply a distribution below.
            if (queryResult == null || queryResult.CachePolicy == null) {
                cachePolicyDefinition = new CachePolicy {
                    Priority = CacheItemPriority.Normal,
                    Expiration = new ExpirationRule(Settings.CacheDefaultAbsoluteExpiration, null)
                };
            } else {
                cachePolicyDefinition = queryResult.CachePolicy;
            }

            // A cache policy without an expiration rule is treated as a rule with both parts null.
            var definitionExpirationRule = (cachePolicyDefinition.Expiration ?? new ExpirationRule(null, null));
            // If CreateExpiration returns null or a type other than Expiration, the policy gets an
            // Expiration with both parts null.
            var policyExpiration = definitionExpirationRule.CreateExpiration(cacheOrigin) as Expiration ?? new Expiration(null, null);

            TaskDistribution distributionSetup = null;
            // Distribution is read only from a non-null query result; otherwise distributionSetup
            // stays null and the policy carries no distribution.
            IDistribution definitionDistribution = queryResult != null
                ? queryResult.Distribution
                : null;

            if (definitionDistribution != null) {
                // E-mail methods with a null recipient list are dropped, and each remaining list
                // is joined into one escaped ','-separated string.
                var eMails = definitionDistribution.Methods
                    .OfType<EMailDistribution>()
                    .Where(x => x.To != null)
                    .Select(
                        x =>
                            new TaskEMailDistributiveMethod {
                                To = x.To.JoinEscaped(','),
                                Subject = x.Subject,
                                MessageBody = x.MessageBody,
                                AsLink = x.AsLink,
                                AsAttachment = x.AsAttachment,
                                BaseUri = x.BaseUri,
                                AttachmentTemplate = x.AttachmentTemplate
                            })
                    .ToArray();

                // File share methods with a null or empty Path are dropped.
                var fileShares = definitionDistribution.Methods
                    .OfType<FileShareDistribution>()
                    .Where(x => !String.IsNullOrEmpty(x.Path))
                    .Select(
                        x =>
                        new TaskFileShareDistributiveMethod { 
                            ExtensionBehavior = x.ExtensionBehavior, 
                            ExistingBehavior = x.ExistingBehavior, 
                            FileName = x.FileName, 
                            Password = x.Password, 
                            Path = x.Path, 
                            User = x.User
                        })
                    .ToArray();

                // E-mail methods come first, then file shares, each group keeping the order of the
                // distribution's Methods.
                distributionSetup = new TaskDistribution {Methods = eMails.Concat<ITaskDistributiveMethod>(fileShares).ToArray()};
            }

            ITaskPolicy policy = new TaskPolicy(
                new TaskCachePolicy(
                    cachePolicyDefinition.Priority,
                    policyExpiration),
                distributionSetup);

            return policy;
        }
    }
}
