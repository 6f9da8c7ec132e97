/*
 * Runs a stored page report for a snapshot task and returns a URL that points at the cached
 * result. ExecuteImpl calls DoSnapshot, which downloads the report through ReportProvider and
 * copies the stream. It then prepares a page document with the task's parameters and its user and
 * data contexts, runs the document and caches it under a new GUID. That GUID is formatted into the
 * task's URL template.
 */
using System;
using System.IO;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class DDRSnapshotBuilder : GenericExecutor<SnapshotReportTask>
    {
        private IReportProvider _provider;
        /// <summary>
        /// Resolves the provider in order: the _provider field, then an IReportProvider obtained
        /// from Get, then a new ReportLoader built with AuthToken.
        /// </summary>
        public IReportProvider ReportProvider => _provider ?? Get<IReportProvider>() ?? new ReportLoader(AuthToken);

        protected override ExecutorResult ExecuteImpl()
        {
            var snapshotId = DoSnapshot();
            // The first and third arguments put the literal text "{0}" and "{1}" into the URL, so
            // the returned value still holds both placeholders for a later format call.
            return UriResult(string.Format(Task.UrlTemplate, "{0}", snapshotId,"{1}"));
        }

        private string DoSnapshot()
        {
            string reportName;
            string modelId;
            int? modelVersion;
            using (var downloadStream = ReportProvider.Download(Task.ReportId, out reportName, out modelId, out modelVersion).Copy())
            using (var reportReader = new StreamReader(downloadStream))
            {
                CommandProcessingObserver observer;
                // The evaluation banner is drawn for every licensing status other than Activated.
                using (var document = Utils.PreparePageDocument(new PreparePageDocumentParams{AuthToken = AuthToken, ReportReader = reportReader, ReportName = reportName, ModelId = modelId, ModelVersion = modelVersion, DrawEvaluationBanner = LicensingStatus != LicenseStatus.Activated, TaskParameters = Task.Parameters, UserContext = Task.ResolveUserContext(), DataContext = Task.ResolveDataContext()}, out observer))
                using (document.PageReport)
                {
                    document.PageReport.Run();
                    // A fresh GUID is the cache key, so each run stores a separate snapshot entry
                    // whose id the caller receives.
                    var snapshotId = Guid.NewGuid().ToString();
                    Utils.CacheReportSnapshot(Cache, Policy, document, snapshotId);
                    return snapshotId;
                }
            }
        }
            
    }
}
