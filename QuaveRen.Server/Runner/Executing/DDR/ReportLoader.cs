/*
 * Downloads a report from storage under a fixed auth token, returning its content stream and
 * passing out its name and model link.
 */
using System.IO;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class ReportLoader : IReportProvider
    {
        public ReportLoader(string authToken)
        {
            AuthToken = authToken;
        }

        private string AuthToken { get; set; }

        public Stream Download(string id, out string reportName, out string modelId, out int? modelVersion)
        {
            var report = Storage.Get<Report>(AuthToken, id);
            reportName = report.Name;
            modelId = report.ModelId;
            // A version of zero or below means no version, so 0 gives null and 3 gives 3.
            modelVersion = report.ModelVersion <= 0 ? (int?)null : report.ModelVersion;
            var stream = Storage.Download<Report>(AuthToken, id);
            // Missing content becomes an InvalidOperationException rather than a null return.
            if (stream == null)
                throw new System.InvalidOperationException("Rendering failed. The specified report does not exists.");
            return stream;
        }
    }
}
