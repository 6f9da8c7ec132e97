/*
 * A task definition that clears audit records, together with the formatter that turns it into
 * properties. The task holds only the agents it may run on. The formatter writes that list as a
 * property only when it is not building the accession form, so the accession form of this task has
 * no properties at all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Removes the audit records older than the audit configuration keeps.
    /// </summary>
    [Serializable]
    public class AuditDatabaseCleanupTask : ITaskDefinition
    {
        public AuditDatabaseCleanupTask()
        {
            // The agent list starts empty, and the setter is private, so callers fill the
            // collection itself.
            AllowedAgents = new Collection<Guid>();
        }

        public ICollection<Guid> AllowedAgents { get; private set; }
    }

    internal class AuditDatabaseCleanupTaskFormatter : TaskDefinitionFormatter<AuditDatabaseCleanupTask>
    {
        /// <summary>
        /// This string identifies the task type among the registered formatters.
        /// </summary>
        public override string TaskTypeName => "AuditDatabaseCleanup";

        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(AuditDatabaseCleanupTask task, bool isAccession)
        {
            // The allowed agents go only into the full properties, so two tasks that differ only
            // in their agents give the same accession properties.
            if (!isAccession)
            {
                yield return new KeyValuePair<string, string>(AllowedAgentsProperty, task.GetAllowedAgentsString());
            }
        }
    }
}
