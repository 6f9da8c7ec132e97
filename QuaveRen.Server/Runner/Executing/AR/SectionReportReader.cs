/*
 * Builds SectionReport objects from XML layout streams. Each load clears the printer name, reads
 * the layout and hides the parameter UI. When subreport streams are supplied, each SubReport
 * control's ReportName is resolved to a stream id. A ReportStart handler is then attached that
 * loads those subreports on every run of the report, recursing for nested ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal static class SectionReportReader
	{
		public static SectionReport Read(Stream content)
		{
			if (content == null)
				throw new ArgumentNullException("content");

			return ReadReport(content);
		}

		public static SectionReport Read(Stream content, IDictionary<string, Stream> subreports)
		{
			if (content == null)
				throw new ArgumentNullException("content");
			if (subreports == null)
				throw new ArgumentNullException("subreports");

			var report = ReadReport(content);
			// With an empty dictionary no handler is attached, and SubReport controls stay as they
			// were loaded.
			if (subreports.Any())
				CreateReportStartHandler(report, subreports);
			return report;
		}

		private static SectionReport ReadReport(Stream stream)
		{
			var report = new SectionReport();
			report.Document.Printer.PrinterName = "";
			using (var reader = XmlReader.Create(stream))
				report.LoadLayout(reader);
			report.ShowParameterUI = false;
			return report;
		}

		private static void CreateReportStartHandler(SectionReport report, IDictionary<string, Stream> subReportData)
		{			
			try
			{
				// The query collects every SubReport control with a non-empty ReportName in every
				// section. ToArray runs it at once, so an unknown id throws KeyNotFoundException
				// here, where it is caught below.
				var subReports = (from section in report.Sections.Cast<Section>()
					from subReport in section.Controls.OfType<SubReport>()
					select new {section, subReport} into a
					where !string.IsNullOrEmpty(a.subReport.ReportName)
					select new { a, link = ResourceLink.Resolve(a.subReport.ReportName) } into a
					select new { a.a.subReport, ResData = subReportData[a.link.Id] })
					.ToArray();

				if (subReports.Length == 0)
					return;

				// Each run reads a fresh SectionReport for each control. Seekable streams are
				// rewound so that repeated runs and shared subreports read the full layout, while
				// non-seekable streams are read from their current position.
				EventHandler reportStart = (sender, args) => 
				{
					foreach (var sr in subReports)
					{
						if (sr.ResData.CanSeek)
							sr.ResData.Position = 0;
						var subReport = ReadReport(sr.ResData);
						sr.subReport.Report = subReport;
						// Nested handlers support any depth. A missing id at this level surfaces
						// during ReportStart and is wrapped by the handler of this nested call.
						CreateReportStartHandler(subReport, subReportData);
					}
				};
				report.ReportStart += reportStart;
			}
			catch (KeyNotFoundException e)
			{
				// The original exception is kept as the inner exception.
				throw new Exception("Failed to locate one of subreports. Please try to re-upload the report and all its subreports", e);
			}
		}	
	}
}
