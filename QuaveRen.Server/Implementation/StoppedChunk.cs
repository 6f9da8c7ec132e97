using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// The message indicates that a chunk of the resource was stopped.
    /// </summary>
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited as the message class is marked serializable.")]
    public class StoppedChunk
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StoppedChunk"/> class.
        /// </summary>
        /// <param name="taskId">TASK id.</param>
        /// <param name="resourceName">Resource name.</param>
        public StoppedChunk(Guid taskId, string resourceName)
        {
            // Stored as given: resourceName is not checked for null, unlike in ChunkUpdate, and
            // taskId may be Guid.Empty.
            this.TaskId = taskId;
            // Private setters keep both values fixed after construction. The shape matches
            // ChunkComplete, so the two messages are told apart only by their type.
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
