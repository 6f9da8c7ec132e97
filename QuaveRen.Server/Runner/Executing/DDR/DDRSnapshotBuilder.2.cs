/*
 * Runs a stored report without rendering it, caches the resulting page document under a new GUID
 * and returns a URI built from the task's template. The report is downloaded, prepared with the
 * task's parameters, user and data context, and run. It is then cached through the same helper the
 * renderer uses for export support, so the id can later be used to look it up.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Security.ECJwt;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Utility;
using GrapeCity.QuaveRen.Rendering.Core;
using System;
using System.IO;
using StreamExtensions = QuaveRen.Server.Extensions.StreamExtensions;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    sealed class DDRSnapshotBuilder : GenericExecutor<SnapshotReportTask>
    {
        private IReportProvider _provider;
        public IReportProvider ReportProvider
        {
            get { return _provider ?? this.Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            var id = DoSnapshot();
            // Placeholders {0} and {1} are written back as literal "{0}" and "{1}" and only {2}
            // receives the id, so "{0}?id={2}&n={1}" becomes "{0}?id=<guid>&n={1}".
            return UriResult(string.Format(Task.UrlTemplate, "{0}", id, "{1}"));
        }

        private string DoSnapshot()
        {
            string reportName;
            string modelId;
            int? modelVersion;

            using (var sourceReport = StreamExtensions.Copy(ReportProvider.Download(Task.ReportId, out reportName, out modelId, out modelVersion)))
            using (var sourceReader = new StreamReader(sourceReport))
            {
                var prepareParams = new PreparePageDocumentParams
                {
                    AuthToken = AuthToken,
                    ReportReader = sourceReader,
                    ReportName = reportName,
                    ModelId = modelId,
                    ModelVersion = modelVersion,
                    DrawEvaluationBanner = LicensingStatus != Licensing.LicenseStatus.Activated,
                    TaskParameters = Task.Parameters,
                    UserContext = Task.ResolveUserContext(),
                    DataContext = Task.ResolveDataContext()
                };

                var pageDoc = Utils.PreparePageDocument(prepareParams, out var commandObserver);
               
                using (pageDoc)
                using (pageDoc.PageReport)
                {
                    // The report must run before caching so that the snapshot holds its output.
                    pageDoc.PageReport.Run();
                    var id = Guid.NewGuid().ToString();
                    Utils.CacheReportSnapshot(Cache, Policy, pageDoc, id);
                    return id;
                }
                
            }
        }
    }

}
