/*
 * Fetches a data source schema in the background. It follows the same borrow, configure and
 * release pattern as the dataset query runner, but uses a GetDataSourceSchemaExecutor and a
 * GetDataSourceSchemaTask. The URI of the returned resource becomes the primary URL.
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
    internal class GetDataSourceSchemaTaskRunner : BackgroundRunner
    {
        public GetDataSourceSchemaTaskRunner(
            IServiceProvider site, 
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            var executor = ExecutorPool.FetchExecutor<GetDataSourceSchemaExecutor>();
            try
            {
                executor.Site = new MarshaledProvider(Site);
                executor.CacheSalt = CacheSalt;
                executor.Policy = Policy;
                executor.AuthToken = AuthToken;
                // A task of another type fails the cast here. The exception still reaches the
                // finally block, so the executor is released.
                var resource = executor.GetSchema((GetDataSourceSchemaTask)Task);
                return new TaskResult
                           {
                               PrimaryUrl = resource.Uri
                           };
            }
            finally
            {
                // Site, policy, salt and token are nulled on every exit path, so the pooled
                // executor does not keep this task's values.
                executor.Site = null;
                executor.Policy = null;
                executor.CacheSalt = null;
                executor.AuthToken = null;
                ExecutorPool.ReleaseExecutor(executor);
            }
        }
    }
}
