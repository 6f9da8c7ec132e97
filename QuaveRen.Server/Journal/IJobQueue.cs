using System;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// Provides methods to enqueue or dequeue jobs.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface IJobQueue
    {
        /// <summary>
        /// Enqueues a job.
        /// </summary>
        /// <param name="entry">Contains information of job and its promised time to enqueue.</param>
        /// <returns>Identifier of the entry.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="entry"/> is <see langword="null"/>.</exception>
        Guid Enqueue(IJobEntry entry, out String accessionCode);
        /// <summary>
        /// Dequeues a job.
        /// </summary>
        /// <param name="id">Identifier of the job to dequeue.</param>
        void Dequeue(Guid id);
    }
}
