using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// The message indicates chunk completion.
    /// </summary>
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited as the message class is marked serializable.")]
    public class ChunkComplete
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChunkComplete"/> class.
        /// </summary>
        /// <param name="taskId">TASK id.</param>
        /// <param name="resourceName">Resource name.</param>
        public ChunkComplete(Guid taskId, string resourceName)
        {
            // Both values are stored as given: taskId may be Guid.Empty, and resourceName is not
            // checked, so unlike ChunkUpdate a null ResourceName can reach readers.
            this.TaskId = taskId;
            // The setters are private, so these values are fixed once the message is constructed.
            this.ResourceName = resourceName;
        }

        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        /// <value>
        /// The name of the resource.
        /// </value>
        public string ResourceName { get; private set; }

        /// <summary>
        /// Gets the task id.
        /// </summary>
        /// <value>
        /// The task id.
        /// </value>
        public Guid TaskId { get; private set; }
    }
}
