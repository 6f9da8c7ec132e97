/*
 * Gathers a section report's layout stream together with the streams of every subreport reachable
 * from it, then parses them together. Download fetches the main content at the envelope's version
 * and follows SubreportIds recursively. It then passes the resulting id-to-stream map to
 * SectionReportReader.Read. The map also serves as the visited set, so each subreport id is
 * downloaded once, and subreports that refer to each other in a loop do not recurse forever.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrapeCity.QuaveRen;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class SectionReportLoader
    {
        #region Template

        /// <summary>
        /// Pairs the main layout stream with the subreport map. The constructor rejects null for
        /// either.
        /// </summary>
        private sealed class ReportTemplate
        {
            public ReportTemplate(Stream report, IDictionary<string, Stream> subreports)
            {
                if(report == null)
                {
                    throw new ArgumentNullException("report");
                }
                if(subreports == null)
                {
                    throw new ArgumentNullException("subreports");
                }

                Report = report;
                Subreports = subreports;
            }

            public Stream Report { get; private set; }

            public IDictionary<string,Stream> Subreports { get; private set; }
        }

        #endregion

        private readonly string _authToken;
        private readonly IDocumentEnvelope<Server.Documents.Report> _report;

        public SectionReportLoader(string authToken, IDocumentEnvelope<Server.Documents.Report> report)
        {
            if(authToken == null)
            {
                throw new System.ArgumentNullException("authToken");
            }
            if(report == null)
            {
                throw new ArgumentNullException("report");
            }

            _authToken = authToken;
            _report = report;
        }

        public SectionReport Download()
        {
            var template = DownloadTemplate();
            return SectionReportReader.Read(template.Report, template.Subreports);
        }

        private ReportTemplate DownloadTemplate()
        {
            // The main content is fetched at the exact version held by the envelope. Subreports
            // below are downloaded with a null version.
            var content = Storage.Storage.Download<Server.Documents.Report>(_authToken, (string)_report.Id, _report.Version);
            if(content == null)
            {
                throw new InvalidOperationException("The specified report does not exists.");
            }

            var subreports = new Dictionary<string, Stream>();
            FetchSubreports(_report.Value, subreports);

            return new ReportTemplate(content, subreports);
        }

        private void FetchSubreports(Server.Documents.Report report, IDictionary<string, Stream> subreports)
        {
            // A report without a SubreportIds list adds nothing to the map.
            if(report.SubreportIds == null) return;

            // The skip list is built before the loop, so an id reached deeper inside an earlier
            // sibling's recursion is checked again inside the loop.
            var currentSubreportIds = report.SubreportIds.Where(sid => !subreports.ContainsKey((string)sid)).Distinct().ToList();
            foreach(var sid in currentSubreportIds)
            {
                if(subreports.ContainsKey((string)sid)) continue;
                var subreport = Storage.Storage.Get<Server.Documents.Report>(_authToken, (string)sid);
                var subreportContent = Storage.Storage.Download<Server.Documents.Report>(_authToken, (string)sid, null);

                // The id is added before recursing. A subreport that points back to a report still
                // being walked is then found in the map and skipped.
                subreports.Add((string)sid, subreportContent);
                FetchSubreports(subreport, subreports);
            }
        }
    }
}
