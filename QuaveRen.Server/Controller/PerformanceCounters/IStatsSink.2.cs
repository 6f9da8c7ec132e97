namespace QuaveRen.Server.Controller.PerformanceCounters
{
    /// <summary>
    /// Defines method to interact with windows performance counters. 
    /// </summary>
    public interface IStatsSink  
    {
        /// <summary>
        /// Initializes the windows performance counters.
        /// </summary>
        /// <param name="jobRequestsCount">The actual number of job requests.</param>
        /// <param name="jobQueueLength">The actual length of job queue.</param>
        /// <param name="jobsExecuting">The actual number of executing tasks.</param>
        void Init( int jobRequestsCount, int jobQueueLength, int jobsExecuting );

        /// <summary>
        /// Increments the "Job requests/sec" and "Job requests processing/sec" counters "Increments the "JobRequestsCount" counter"
        /// </summary>
        void OnJobRequest();

        /// <summary>
        /// Increments the "Job requests processing/sec" counters "Decrements the "JobRequestsCount" counter"
        /// </summary>
        void OnJobRequestProcessed();

        /// <summary>
        /// Increments the "Job enqueue/sec", "Job queue length" and "Average job queue length" counters
        /// </summary>
        void OnJobEnqueue();

        /// <summary>
        /// Increments the "Job dequeue/sec" counter
        /// Calculates the "Average time in queue"
        /// </summary>
        /// <param name="stayedInQueueSec"></param>
        void OnJobDequeue( int stayedInQueueSec );

        /// <summary>
        /// Decrements the "Job queue length" counter.
        /// </summary>
        void OnJobStart();

        /// <summary>
        /// Increments the "Jobs executed/sec" counter.
        /// Calculates the Execution time.
        /// </summary>
        /// <param name="execTimeSec">The Execution time in seconds.</param>
        void JobCompleted( int execTimeSec );

        /// <summary>
        /// Updates the document statistic counters.
        /// </summary>
        /// <param name="documentSize">The size of a downloaded document in bytes.</param>
        void ReportDownloaded(long documentSize);

        /// <summary>
        /// Updates the agents counter
        /// </summary>
        /// <param name="count">Count</param>
        void UpdateAgentCount(int count);
    }
}
