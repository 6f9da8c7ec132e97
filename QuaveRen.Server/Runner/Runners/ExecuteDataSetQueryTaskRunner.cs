/*
 * Runs a dataset query task in the background. It borrows an ExecuteQueryExecutor from the pool
 * and gives it the site, cache salt, policy and auth token. The query runs on the task cast to
 * ExecuteDataSetQueryTask, and the resource URI becomes the primary URL.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.DataSets;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal class ExecuteDataSetQueryTaskRunner : BackgroundRunner
    {
        public ExecuteDataSetQueryTaskRunner(
            IServiceProvider site, 
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            var executor = ExecutorPool.FetchExecutor<ExecuteQueryExecutor>();
            try
            {
                executor.Site = new MarshaledProvider(Site);
                executor.CacheSalt = CacheSalt;
                executor.Policy = Policy;
                executor.AuthToken = AuthToken;
                // The cast throws InvalidCastException if the runner was given a different task
                // type.
                var resource = executor.ExecuteQuery((ExecuteDataSetQueryTask) Task);
                return new TaskResult
                           {
                               PrimaryUrl = resource.Uri
                           };
            }
            finally
            {
                // Per-task values are cleared before the executor goes back to the pool, on both
                // success and failure, so the next borrower does not inherit them.
                executor.Site = null;
                executor.Policy = null;
                executor.CacheSalt = null;
                executor.AuthToken = null;
                ExecutorPool.ReleaseExecutor(executor);
            }
        }
    }
}
