/*
 * Renders an AR report in the background. Before fetching a renderer, it looks the report up in
 * storage. For a code-based report, it asks the pool for a renderer specialised with the report's
 * assembly resource id; otherwise it uses the default specialisation. After rendering, the result
 * holds the first resource URI and the task's parameters. The resources are distributed before the
 * result is returned.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Servicing;
using TeslaDb.Common;
using QuaveRen.Server.Auditing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal class RenderARReportTaskRunner : BackgroundRunner
    {
        /// <summary>
        /// Holds an optional substitute for the storage session factory. When it is null, sessions
        /// come from the default in StorageFactory.
        /// </summary>
        private Func<IDocumentSession> _storageFactory;

        public RenderARReportTaskRunner(IServiceProvider site, string cacheSalt, ITask task) 
            : base(site, cacheSalt, task)
        {
        }

        public Func<IDocumentSession> StorageFactory
        {
            // The default opens a storage session with this task's auth token. Assigning null
            // brings the default back.
            get { return _storageFactory ?? (() => Storage.OpenSession(AuthToken)); }
            set { _storageFactory = value; }
        }

        protected override ITaskResult DoWork()
        {
            var task = (RenderReportTask) Task;
            var renderer = ExecutorPool.FetchExecutor<ARRenderer>(GetExecutorSpecialization(task));
            try
            {
                var marshaledProvider = new MarshaledProvider(Site);
                renderer.Site = marshaledProvider;
                renderer.CacheSalt = CacheSalt;
                renderer.Task = task;
                renderer.Policy = Policy;
                renderer.LicensingStatus = LicensingStatus;
                renderer.AuthToken = AuthToken;

                var resources = renderer.Render(AccessionCode);
                var result = new RenderTaskResult
                {
                    PrimaryUrl = resources.First().Uri,
                    Parameters = renderer.Task.Parameters.ToList()
                };
                
                // Distribution runs inside the try, so an exception here fails the task even
                // though rendering finished.
                Distribute(resources);
                
                return result;
            }
            finally
            {
                renderer.Site = null;
                renderer.Policy = null;
                renderer.Task = null;
                renderer.CacheSalt = null;
                renderer.AuthToken = null;
                // ReportProvider is cleared too, although this method never sets it.
                renderer.ReportProvider = null;
                ExecutorPool.ReleaseExecutor(renderer);
            }
        }

        /// <summary>
        /// Returns the default specialisation when the report is missing, is not code-based, or has
        /// a malformed id. A malformed id raises FormatException, which is only traced as a
        /// warning. Other exceptions propagate. The session is disposed on every path.
        /// </summary>
        private ExecutorSpecialization GetExecutorSpecialization(RenderReportTask renderReportTask)
        {
            var specialization = default(ExecutorSpecialization);
            using (var session = StorageFactory())
            {
                try
                {
                    var reportKey = KeyFor.Report(renderReportTask.ReportId);
                    var report = session.Get<Report>(reportKey.Id, reportKey.Version);
                    if (report != null && report.Value.Type == ReportType.Code)
                    {
                        specialization.ForCodeBasedReportRender = true;
                        specialization.AssemblyResourceId = report.Value.AssemblyResourceId;
                    }
                }
                catch (FormatException ex)
                {
                    DiagContext.Runner.TraceWarning("Unexpected format of report id '{0}': {1}", 
                        renderReportTask.ReportId, ex);
                }
            }
            return specialization;
        }
    }
}
