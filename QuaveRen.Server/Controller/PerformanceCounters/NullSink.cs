/*
 * Implements IStatsSink with every method body empty, so callers can report queue, job, document
 * and agent events with nothing behind them. PerformanceAdvisor falls back to it when the Windows
 * counters cannot be opened.
 */
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using DataSourceOperation = QuaveRen.Server.Controller.Data.DataSourceOperation;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
    internal sealed class NullSink : IStatsSink
	{
	    public void Init(int jobQueueLength, int jobsExecuting)
	    {
	    }

	    public void Init(int jobRequestsCount, int jobQueueLength, int jobsExecuting, int agentCount)
	    {
	    }

	    public void OnJobEnqueue()
	    {
	    }

	    public void OnJobRequest()
	    {
	    }

	    public void OnJobRequestProcessed()
	    {
	    }

	    public void OnJobDequeue(int stayedInQueueSec)
	    {
	    }

	    public void OnJobStart()
	    {
	    }

	    public void JobCompleted(int execTimeSec)
	    {
	    }

	    public void ReportDownloaded(long documentSize)
	    {
	    }

	    public void UpdateAgentCount(int count)
	    {
	    }
	}
}
