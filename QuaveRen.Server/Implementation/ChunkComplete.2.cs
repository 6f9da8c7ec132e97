/*
 * Defines serializable messages about chunked work on a named resource within a task. A progress
 * update carries a chunk's index, position and length, and there are also stop and completion
 * notices. Each type's properties are set only in its constructor, through private setters.
 */
using System;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class ChunkUpdate
    {
        public Guid TaskId { get; private set; }
        public string ResourceName { get; private set; }
        public ChunkInfo Chunk { get; private set; }

        public ChunkUpdate(Guid taskId, string resourceName, ChunkInfo chunk)
        {
            // Only ChunkUpdate rejects a null resource name; StoppedChunk and ChunkComplete accept
            // null.
            if (resourceName == null)
                throw new ArgumentNullException("resourceName");

            ResourceName = resourceName;
            TaskId = taskId;
            Chunk = chunk;
        }
    }

    [Serializable]
    public class StoppedChunk
    {
        public StoppedChunk(Guid taskId, string resourceName)
        {
            TaskId = taskId;
            ResourceName = resourceName;
        }

        public string ResourceName { get; private set; }

        public Guid TaskId { get; private set; }
    }

    [Serializable]
    public class ChunkComplete
    {
        public ChunkComplete(Guid taskId, string resourceName)
        {
            TaskId = taskId;
            ResourceName = resourceName;
        }

        public string ResourceName { get; private set; }

        public Guid TaskId { get; private set; }
    }

    [Serializable]
    public class ChunkInfo
    {
        /// <summary>
        /// Position and Length are longs, so values beyond int.MaxValue fit, while Index stays an
        /// int.
        /// </summary>
        public int Index { get; private set; }
        public long Position { get; private set; }
        public long Length { get; private set; }

        public ChunkInfo(int index, long position, long length)
        {
            Index = index;
            Position = position;
            Length = length;
        }
    }
}
