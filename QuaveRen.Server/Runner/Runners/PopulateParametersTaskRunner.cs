/*
 * Populates report parameters with a populator type chosen by the generic argument, which must
 * derive from ParameterPopulatorBase and have a parameterless constructor. It runs through
 * ReportTaskRunner's DoReportTask. The populator gets a marshaled site, salt, task, policy and
 * token, and populates under the accession code. The single resource URI is returned as the
 * primary URL.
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
    internal class PopulateParametersTaskRunner<TExecuter> : ReportTaskRunner
        where TExecuter : ParameterPopulatorBase, new()
    {
        public PopulateParametersTaskRunner(
            IServiceProvider site,
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoReportTask()
        {
            var renderer = ExecutorPool.FetchExecutor<TExecuter>();
            try
            {
                var marshaledProvider = new MarshaledProvider(Site);
                renderer.Site = marshaledProvider;
                renderer.CacheSalt = CacheSalt;
                renderer.Task = (PopulateParametersTask)Task;
                renderer.Policy = Policy;
                renderer.AuthToken = AuthToken;
                var resource = renderer.Populate(AccessionCode);
                return new RenderTaskResult {PrimaryUrl = resource.Uri};
            }
            finally
            {
                // Every assigned value, including the site, is cleared before the populator is
                // released back to the pool.
                renderer.Site = null;
                renderer.Policy = null;
                renderer.Task = null;
                renderer.CacheSalt = null;
                renderer.AuthToken = null;
                ExecutorPool.ReleaseExecutor(renderer);
            }
        }
    }
}
