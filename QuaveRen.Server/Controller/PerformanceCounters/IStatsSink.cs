/*
 * Receives server statistics: Init seeds the counts of job requests, queue length, executing jobs
 * and agents. The other methods report single events, with queue wait and run times in seconds and
 * report size.
 */
namespace QuaveRen.Server.Controller.PerformanceCounters
{
    public interface IStatsSink
    {
        void Init(int jobRequestsCount, int jobQueueLength, int jobsExecuting, int agentCount);

        void OnJobRequest();

        void OnJobRequestProcessed();

        void OnJobEnqueue();

        void OnJobDequeue(int stayedInQueueSec);

        void OnJobStart();

        void JobCompleted(int execTimeSec);

        void ReportDownloaded(long documentSize);

        void UpdateAgentCount(int count);
    }
}
