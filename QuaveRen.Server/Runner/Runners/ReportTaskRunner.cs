/*
 * Intermediate base whose DoWork simply forwards to the abstract DoReportTask. Report runners
 * implement only DoReportTask and keep BackgroundRunner's threading and progress, completion and
 * failure reporting.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal abstract class ReportTaskRunner : BackgroundRunner
    {
        protected ReportTaskRunner(
            IServiceProvider site, 
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
           return DoReportTask();
        }

        protected abstract ITaskResult DoReportTask();
    }
}
