using System;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Chunk information.
    /// </summary>
    [Serializable]
    public class ChunkInfo
    {
        /// <summary>
        /// Gets the chunk unique number in sequence of numbers.
        /// </summary>
        /// <value>
        /// The chunk index.
        /// </value>
        public int Index { get; private set; }

        /// <summary>
        /// Gets the position of the chunk.
        /// </summary>
        /// <value>
        /// The position.
        /// </value>
        public long Position { get; private set; }

        /// <summary>
        /// Gets the length of the chunk.
        /// </summary>
        /// <value>
        /// The length of the chunk.
        /// </value>
        public long Length { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChunkInfo"/> class.
        /// </summary>
        /// <param name="index">Chunk index.</param>
        /// <param name="position">Chunk position.</param>
        /// <param name="length">Chunk length.</param>
        public ChunkInfo(int index, long position, long length)
        {
            // There are no range checks, so negative or zero values are kept as passed. Index is
            // an int while Position and Length are long, so offsets beyond int range fit but Index
            // stays within int range.
            this.Index = index;
            this.Position = position;
            this.Length = length;
        }
    }
}
