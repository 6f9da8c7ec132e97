/*
 * Parses section report layouts from XML streams and wires subreport controls to their content.
 * ReadReport builds each report with a blank printer name and the parameter UI turned off. The
 * Read overload that takes a subreport map adds a ReportStart handler. On each start, that handler
 * parses every referenced subreport from its stream, attaches it to its control, and applies the
 * same wiring to the nested report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using GrapeCity.QuaveRen;
using QuaveRen.Server.Resources;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal static class SectionReportReader
    {
        public static SectionReport Read(Stream content)
        {
            if(content == null)
            {
                throw new ArgumentNullException("content");
            }

            return ReadReport(content);
        }

        public static SectionReport Read(Stream content, IDictionary<string, Stream> subreports)
        {
            if(content == null)
            {
                throw new ArgumentNullException("content");
            }
            if(subreports == null)
            {
                throw new ArgumentNullException("subreports");
            }

            var report = ReadReport(content);
            if(subreports.Any())
            {
                CreateReportStartHandler(report, subreports);
            }

            return report;
        }

        private static SectionReport ReadReport(Stream stream)
        {
            var report = new SectionReport();
            report.Document.Printer.PrinterName = "";

            using(var reader = XmlReader.Create(stream))
            {
                report.LoadLayout(reader);
            }

            report.ShowParameterUI = false;

            return report;
        }

        private static void CreateReportStartHandler(SectionReport report, IDictionary<string, Stream> subReportData)
        {
            try
            {
                // This collects every subreport control with a non-empty ReportName across all
                // sections. Each name is resolved to a resource link, and the link's Id is used to
                // look up the stream. A missing id throws KeyNotFoundException during ToArray,
                // which the catch below wraps.
                var subreports = report
                    .Sections.Cast<GrapeCity.QuaveRen.SectionReportModel.Section>()
                    .SelectMany(section => section.Controls.OfType<GrapeCity.QuaveRen.SectionReportModel.SubReport>(),
                                (section, subReport) => new {section, subReport})
                    .Where(a => !String.IsNullOrEmpty(a.subReport.ReportName))
                    .Select(a => new {a, link = ResourceLink.Resolve(a.subReport.ReportName)})
                    .Select(a => new {a.a.subReport, content = subReportData[a.link.Id]})
                    .ToArray();

                // A report without named subreport controls gets no handler.
                if(subreports.Length == 0)
                {
                    return;
                }

                // The handler captures both the matched controls and the whole map. Nested reports
                // are wired lazily, when their parent starts, because each nested handler is
                // registered only after that report is parsed.
                report.ReportStart += (sender, args) => {
                        foreach(var subreport in subreports)
                        {
                            // Each run of ReportStart parses a fresh report from the stream; a
                            // seekable stream is rewound to its start first.
                            if(subreport.content.CanSeek)
                            {
                                subreport.content.Position = 0;
                            }
                            var subReport = ReadReport(subreport.content);
                            subreport.subReport.Report = subReport;
                            CreateReportStartHandler(subReport, subReportData);
                        }
                    };

            }
            catch(KeyNotFoundException e)
            {
                // A lookup failure in a nested report also lands here, because the recursive call
                // runs inside the handler and has its own try block.
                throw new Exception("Failed to locate one of subreports. Please try to re-upload the report and all its subreports", e);
            }
        }
    }
}
