using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// The message indicates an update of a chunk of the resource.
    /// </summary>
    [Serializable]
    public class ChunkUpdate
    {
        /// <summary>
        /// Gets the task id.
        /// </summary>
        public System.Guid TaskId { get; private set; }

        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        /// <value>
        /// The name of the resource.
        /// </value>
        public string ResourceName { get; private set; }

        /// <summary>
        /// Gets the chunk.
        /// </summary>
        /// <value>
        /// The chunk.
        /// </value>
        public ChunkInfo Chunk { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="ChunkUpdate"/>.
        /// </summary>
        /// <param name="taskId">Task.</param>
        /// <param name="resourceName">Resource name.</param>
        /// <param name="chunk">Chunk info.</param>
        public ChunkUpdate(Guid taskId, string resourceName, ChunkInfo chunk)
        {
            // Only resourceName is rejected when null. chunk may be null and taskId may be
            // Guid.Empty, so readers of Chunk must allow for null.
            if (resourceName == null)
                throw new ArgumentNullException("resourceName");

            // The check runs before any assignment, so a null name throws before any field is
            // filled.
            this.ResourceName = resourceName;
            this.TaskId = taskId;
            this.Chunk = chunk;
        }
    }
}
