/*
 * Serves report downloads from storage. A session is opened with the auth token, the report is
 * fetched by the id and version that KeyFor.Report derives, and its name is handed back through
 * ref. The report type then picks SectionReportLoader or CodeBasedReportLoader to build the
 * SectionReport.
 */
using System;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class ReportLoader : IReportProvider
    {
        public string AuthToken { get; set; }

        public SectionReport Download(string reportId, ref string reportName)
        {
            // The session stays open until the chosen loader's Download returns, so
            // CodeBasedReportLoader can read the assembly resource through it.
            using (var storage = Storage.OpenSession(AuthToken))
            {
                var reportKey = KeyFor.Report(reportId);
                var report = storage.Get<Documents.Report>(reportKey.Id, reportKey.Version);
                if (report == null)
                    throw new ArgumentException("Rendering failed. Report was not found.");

                // reportName is set before dispatch, so the caller sees the name even when loading
                // then throws.
                reportName = report.Value.Name;

                switch (report.Value.Type)
                {
                    case Documents.ReportType.Standard:
                        return new SectionReportLoader(AuthToken, report).Download();
                    case Documents.ReportType.CodeBase:
                        return new CodeBasedReportLoader(storage, report.Value).Download();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
