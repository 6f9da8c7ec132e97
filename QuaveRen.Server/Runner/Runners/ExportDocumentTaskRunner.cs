/*
 * Exports a document in the background using an exporter chosen by report engine type: AR native
 * or DDR. The exporter receives the task, policy, licensing status, auditing and configuration
 * services, and auth token. It exports under the accession code, and the URI of the first resource
 * becomes the primary URL.
 */
using System;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal class ExportDocumentTaskRunner : BackgroundRunner
    {
        public ExportDocumentTaskRunner(
            IServiceProvider site,
            string cacheSalt,
            ITask task) : base(site, cacheSalt, task)
        {
        }

        protected override ITaskResult DoWork()
        {
            ExportDocumentTask exportTask = (ExportDocumentTask)Task;

            Exporter exporter;
            switch (exportTask.ReportType)
            {
                case ReportEngineType.ARNative:
                    exporter = ExecutorPool.FetchExecutor<ARExporter>();
                    break;

                case ReportEngineType.Ddr:
                    exporter = ExecutorPool.FetchExecutor<DDRExporter>();
                    break;

                default:
                    // An unknown type throws before any exporter is fetched, so the finally block
                    // below is never entered and nothing is released.
                    throw new InvalidOperationException("Unknown report type.");
            }

            try
            {
                exporter.CacheSalt = CacheSalt;
                exporter.Task = (ExportDocumentTask)Task;
                exporter.Policy = Policy;
                exporter.LicensingStatus = LicensingStatus;
                exporter.AuditingService = Site.Get<IAuditingService>();
                exporter.ConfigurationService = Site.Get<IConfiguration>();
                exporter.AuthToken = AuthToken;
                // First() throws InvalidOperationException if the export yields no resources. The
                // failure then flows to the finally block and to the failure report.
                var resources = exporter.Export(AccessionCode);

                return new RenderTaskResult
                           {
                               PrimaryUrl = resources.First().Uri
                           };
            }
            finally
            {
                // Only the policy, task, cache salt and token are cleared before release. The
                // services and licensing status are reassigned on the exporter's next use here.
                exporter.Policy = null;
                exporter.Task = null;
                exporter.CacheSalt = null;
                exporter.AuthToken = null;
                ExecutorPool.ReleaseExecutor(exporter);
            }
        }
    }
}
