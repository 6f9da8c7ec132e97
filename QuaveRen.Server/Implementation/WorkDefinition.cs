using System;
using QuaveRen.Server.Execution;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// WorkDefinition is necessary to create task queue lines and also for agent work.
    /// It contains full information that Agent needs to solve the problem.
    /// </summary>
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited as the message class is marked [Serializable]...")]
    public class WorkDefinition
    {
        /// <summary>
        /// Create task instance and sets specific task parameters.
        /// </summary>
        /// <param name="taskId">Task.</param>
        /// <param name="taskDefinition">Task definition.</param>
        /// <param name="policy">Task policy.</param>
        /// <param name="accessionCode">Accession code.</param>
        /// <param name="authToken">Authorization.</param>
        public WorkDefinition(Guid taskId, ITaskDefinition taskDefinition, ITaskPolicy policy, string accessionCode, string authToken)
        {
            // All checks run before any property is set. policy is not checked and may be null, so
            // TaskPolicy can be null. Empty strings pass for accessionCode and authToken.
            if (taskDefinition == null)
                throw new ArgumentNullException("taskDefinition");

            if (accessionCode == null)
                throw new ArgumentNullException("accessionCode");

            if (authToken == null)
                throw new ArgumentNullException("authToken");

            // taskId is not validated, so Guid.Empty is accepted.
            TaskId = taskId;
            // TaskDefinition is serialized with TypeNameHandling.All, so the concrete task class
            // is written alongside it and Json.NET can rebuild that class instead of failing on
            // the interface type.
            TaskDefinition = taskDefinition;
            TaskPolicy = policy;
            AccessionCode = accessionCode;
            // All setters are private, so a WorkDefinition does not change after construction.
            AuthToken = authToken;
        }

        /// <summary>
        /// Gets the id of the task.
        /// </summary>
        /// <value>Task id. </value>
        public Guid TaskId { get; private set; }

        /// <summary>
        /// Gets the accession code.
        /// </summary>
        /// <value>
        /// The accession code.
        /// </value>
        public string AccessionCode { get; private set; }

        /// <summary>
        /// Gets the authorization session token.
        /// </summary>
        /// <value>
        /// The authorization session token.
        /// </value>
        public string AuthToken { get; private set; }

        /// <summary>
        /// Gets the work policy.
        /// </summary>
        /// <value>
        /// The policy.
        /// </value>
        public ITaskPolicy TaskPolicy { get; private set; }

        /// <summary>
        /// Gets the task definition.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.All)]
        public ITaskDefinition TaskDefinition { get; private set; }
    }
}
