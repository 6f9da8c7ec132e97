/*
 * Resolves a stored report by id for rendering. It fetches the report's metadata and then its
 * content with the same auth token, returns the name, model id and model version through out
 * parameters, and returns the content as a stream.
 */
using System.IO;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Runner.Controller;
using QuaveRen.Server.Storage;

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
            // A stored version of zero or less means the report has no model version.
            modelVersion = report.ModelVersion <= 0 ? null : (int?)report.ModelVersion;

            Stream result = Storage.Download<Report>(AuthToken, id);
            if (result == null)
            {
                throw new System.InvalidOperationException("Rendering failed. The specified report does not exists.");
            }

            return result;
        }
    }
}
