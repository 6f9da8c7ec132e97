/*
 * Runs a print task. The report is rendered with the task's parameters and user context, and an
 * evaluation banner is drawn when the license is not activated. A new snapshot id is embedded and
 * page images are converted to PNG. The document is sent to the printer the task names, and the
 * printing is audited. The same document is then saved through a ResourceStreamProvider and cached
 * under the snapshot id. The id and report name come back as result metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class PrintArReportExecutor : GenericExecutor<PrintReportTask>
    {
        private IReportProvider _provider;

        public IReportProvider ReportProvider
        {
            // An assigned provider takes precedence, then a registered service; failing both, a
            // ReportLoader is created once and kept in the field. A registered service is not
            // stored and is fetched again on each access.
            get { return _provider ?? Get<IReportProvider>() ?? (_provider = new ReportLoader { AuthToken = AuthToken }); }
            set { _provider = value; }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            using (var stream = StreamProviderFactory.Create())
            {
                // The URL template keeps its "{0}" and "{1}" placeholders and gets the cache salt
                // in slot 1, leaving the two free slots for the provider to fill per resource.
                var streamProvider = new ResourceStreamProvider(
                    CacheSalt,
                    Task.Name,
                    string.Format(Task.UrlTemplate, "{0}", CacheSalt, "{1}"),
                    stream);

                return PrintImpl(streamProvider);
            }
        }

        private ExecutorResult PrintImpl(ResourceStreamProvider streamProvider)
        {
            // One new GUID per print serves as the embedded document id, the cache key and the
            // SnapshotId in the metadata.
            var documentId = Guid.NewGuid().ToString();
            // The printer record is fetched by the task's PrinterId with the caller's auth token,
            // and its Name selects the target printer.
            var printer = Storage.Get<Printer>(AuthToken, Task.PrinterOptions.PrinterId);

            // Both the report and its document are disposed when printing and caching finish, the
            // document first.
            using (var report = Render(documentId))
            using (var document = report.Document)
            {
                var orientation = report.PageSettings.Orientation == PageOrientation.Landscape;
                PrintingHelper.SetOptions(document.Printer, printer.Name, Task.PrinterOptions, orientation);
                // Printing runs before audit, save and cache, so a printing failure leaves no
                // audit record and no cached snapshot.
                PrintingHelper.PrintReport(document);

                AuditPrinting(printer.Name);

                // The document is saved into the stream provider first, because CacheSectionReport
                // is handed that provider to cache under documentId.
                ARDocumentRenderer.SaveDocument(document, streamProvider);
                ARDocumentRenderer.CacheSectionReport(Cache, Policy, documentId, streamProvider);

                return new ExecutorResult
                {
                    Metadata = new Dictionary<string, object>
                    {
                        {"ReportName", report.Name},
                        {"SnapshotId", documentId},
                        {"Parameters", Task.Parameters},
                        {"Distributed", true}
                    }
                };
            }
        }

        private SectionReport Render(string documentId)
        {
            string name = null;
            // name starts as null and is filled through ref; the report's own name is replaced
            // only when a non-empty name comes back.
            var report = ReportProvider.Download(Task.ReportId, ref name);

            if (!string.IsNullOrEmpty(name))
                report.Name = name;

            // The user context is registered before Run, so it is in place while the report runs.
            report.RegisterUserContext(Task.ResolveUserContext());

            // Unlike the populate task, every report parameter is wrapped here, with no filter on
            // query-created ones.
            var parameters = report.Parameters
                .Cast<Parameter>()
                .Select(p => new ReportParameter(p))
                .ToList();
            parameters.SetParameters(Task.Parameters);

            report.Run();

            // Any status other than Activated gets the evaluation banner drawn onto the rendered
            // document.
            if (LicensingStatus != LicenseStatus.Activated)
            {
                ARDocumentRenderer.DrawEvaluationBanner(report.Document);
            }

            ARDocumentRenderer.EmbedDocumentId(report.Document, documentId);

            // Page images are converted to PNG after the banner and id are added, for every page
            // of the rendered document.
            foreach (Page page in report.Document.Pages)
            {
                Page.ConvertImageToPng(page);
            }

            return report;
        }

        /// <summary>
        /// Writes two audit records sharing one new id: first a request record whose source is
        /// Printing, then the printing operation with the report, format and printer details.
        /// </summary>
        private void AuditPrinting(string printerName)
        {
            var recordId = Guid.NewGuid().ToString();
            var requestInfo = new RequestOperationContext
            {
                ActionType = AuditActionType.RequestReport,
                RequestSource = AuditRequestSource.Printing
            };

            Audit(() => new AuditRecord
            {
                Id = recordId,
                OperationContext = requestInfo
            });

            var operationInfo = new UserOperationContext
            {
                ActionType = AuditActionType.Printing,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = Task.ReportId,
                    ResourceName = Task.Name
                },
                OperationInfo = new PrintingOperationInfo
                {
                    RenderingFormat = "Printing",
                    Details = PrintingHelper.ToAuditDetailsString(printerName, Task.PrinterOptions)
                }
            };

            Audit(() => new AuditRecord
            {
                Id = recordId,
                OperationContext = operationInfo
            });
        }
    }
}
