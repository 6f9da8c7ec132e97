/*
 * Lays out a document in the background with a pooled DocumentLayoutBuilder. The builder receives
 * the cache salt, task, policy and auth token. The URI of the first resource it produces becomes
 * the primary URL of a RenderTaskResult.
 */
using System;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal class LayoutDocumentTaskRunner : BackgroundRunner
    {
        public LayoutDocumentTaskRunner(
            IServiceProvider site, 
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            var builder = ExecutorPool.FetchExecutor<DocumentLayoutBuilder>();
            
            try
            {
                builder.CacheSalt = CacheSalt;
                builder.Task = (LayoutDocumentTask)Task;
                builder.Policy = Policy;
                builder.AuthToken = AuthToken;
                var resources = builder.Layout();
                // First() throws when Layout returns no resources, and that exception is then
                // reported as a task failure.
                return new RenderTaskResult(){ PrimaryUrl = resources.First().Uri };
            }
            finally
            {
                builder.Policy = null;
                builder.Task = null;
                builder.CacheSalt = null;
                builder.AuthToken = null;
                ExecutorPool.ReleaseExecutor(builder);
            }
        }
    }
}
