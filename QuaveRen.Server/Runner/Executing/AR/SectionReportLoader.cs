/*
 * Downloads a stored report layout together with every subreport reachable through SubreportIds,
 * then hands all the streams to SectionReportReader. The main report is fetched at the envelope's
 * version, and subreports are fetched with a null version. The token and the envelope must both be
 * non-null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal sealed class SectionReportLoader
	{
		private readonly string _authToken;
		private readonly IDocumentEnvelope<Report> _report;

		public SectionReportLoader(string authToken, IDocumentEnvelope<Report> report)
		{
			if (authToken == null)
				throw new ArgumentNullException("authToken");
			if (report == null)
				throw new ArgumentNullException("report");

			_authToken = authToken;
			_report = report;
		}

		public GrapeCity.QuaveRen.SectionReport Download()
		{
			var reportTemplate = DownloadTemplate();
			return SectionReportReader.Read(reportTemplate.Report, reportTemplate.Subreports);
		}

		private ReportTemplate DownloadTemplate()
		{
			// A missing layout stream stops the load with InvalidOperationException.
			var resourceStream = Runner.Storage.Download<Report>(_authToken, (string)_report.Id, _report.Version);
			if(resourceStream == null)
				throw new InvalidOperationException("The specified report does not exists.");
			
			var subreports = new Dictionary<string, Stream>();
			FetchSubreports(_report.Value, subreports);

			return new ReportTemplate(resourceStream, subreports);
		}

		private void FetchSubreports(Report report, IDictionary<string, Stream> subreports)
		{
			if (report.SubreportIds == null)
				return;
            // The walk is depth-first and shares one dictionary keyed by id, so a subreport
            // referenced several times or in a cycle is downloaded only once. The list is a
            // snapshot taken before the loop. The check below still matters, because recursive
            // calls made inside the loop can add ids after that snapshot.
            foreach(var sid in report.SubreportIds.Distinct().Where(sid => !subreports.ContainsKey((string)sid)).ToList())
			{
				if (subreports.ContainsKey((string)sid))
					continue;
				// The metadata is fetched to read the nested SubreportIds, and the layout content
				// is downloaded separately.
				var sreport = Runner.Storage.Get<Report>(_authToken, (string)sid);
				var resourceStream = Runner.Storage.Download<Report>(_authToken, (string)sid, null);
				subreports.Add((string)sid, resourceStream);
				FetchSubreports(sreport, subreports);
			}
		}

		private sealed class ReportTemplate
		{
			public ReportTemplate(Stream report, IDictionary<string, Stream> subreports)
			{
				if (report == null)
					throw new ArgumentNullException("report");
				if (subreports == null)
					throw new ArgumentNullException("subreports");

				Report = report;
				Subreports = subreports;
			}

			public Stream Report { get; private set; }
			public IDictionary<string, Stream> Subreports { get; private set; }
		}
	}
}
