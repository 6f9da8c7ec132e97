/*
 * Loads a stored report document under the caller's auth token and returns it as a section report.
 * It passes the report's name back through the ref parameter, then hands the document to a loader
 * chosen by its type. Section layouts and code-based reports each have their own loader, and any
 * other type is rejected.
 */
using System;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.SectionReportModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.Executing.SemanticProvider;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using ReportType = QuaveRen.Server.Documents.ReportType;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class ReportLoader : IReportProvider
    {
        public string AuthToken { get; set; }

        public SectionReport Download(string reportId, ref string reportName)
        {
            using(var session = Storage.Storage.OpenSession(AuthToken))
            {
                var key = KeyFor.Report(reportId);
                // The id and version both come from the key built from reportId. A missing
                // document ends the call with an ArgumentException.
                var document = session.Get<Server.Documents.Report>(key.Id, key.Version);
                if(document == null)
                {
                    throw new ArgumentException("Rendering failed. Report was not found.");
                }

                // The name is assigned before the type switch, so the caller's variable is already
                // set even when the switch throws.
                reportName = document.Value.Name;

                switch(document.Value.Type)
                {
                    case ReportType.RdlSection:
                        return new SectionReportLoader(AuthToken, document).Download();
                    case ReportType.Code:
                        // The code-based loader is given the open session, so its download runs
                        // before the using block closes it. The section loader gets only the token
                        // and envelope and does its own storage access.
                        return new CodeBasedReportLoader(session, document.Value).Download();
                    case ReportType.RdlPage:
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
