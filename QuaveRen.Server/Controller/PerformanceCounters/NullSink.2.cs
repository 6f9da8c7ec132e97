/*
 * Stats sink whose every method ignores its arguments and does nothing, usable wherever an
 * IStatsSink is required but no job, queue, download or agent statistics should be recorded.
 */
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Implementation.RestApi;
using QuaveRen.Server.RestApi.Misc;
using QuaveRen.Server.WebService.v7;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
	sealed class NullSink : IStatsSink
	{
		public void Init(int jobQueueLength, int jobsExecuting) { }

		public void Init(int jobRequestsCount, int jobQueueLength, int jobsExecuting) { }
		public void OnJobEnqueue() { }
		public void OnJobRequest() { }
		public void OnJobRequestProcessed() { }
		public void OnJobDequeue(int stayedInQueueSec) { }
		public void OnJobStart() { }
		public void JobCompleted(int execTimeSec) { }
		public void ReportDownloaded(long documentSize) { }
		public void UpdateAgentCount(int count) { }
	}
}
