/*
 * Prints a page report on a stored printer. It downloads the definition and prepares the document
 * with the task's parameters, user context and data context, then runs it and caches a snapshot
 * under a fresh GUID. The report is sent to the printer unless the site disables empty reports and
 * this one is empty. The print is audited either way, and the result returns the report name,
 * snapshot id, the parameters as applied and whether printing took place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Extensions;
using QuaveRen.Server.Runner.Executing.Parameters;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class PrintDdrReportExecutor : GenericExecutor<PrintReportTask>
    {
        /// <summary>
        /// Precedence runs from an explicitly set provider, to a registered one, to a ReportLoader
        /// created lazily and stored in _provider, so later reads reuse that loader.
        /// </summary>
        public IReportProvider ReportProvider
        {
            get { return _provider ?? Get<IReportProvider>() ?? (_provider = new ReportLoader(AuthToken)); }
            set { _provider = value; }
        }
        private IReportProvider _provider;

        /// <summary>
        /// Null when no IConfiguration is registered; otherwise the site section of that
        /// configuration.
        /// </summary>
        private IDictionary<string, string> SiteConfiguration
        {
            get
            {
                var providedConfiguration = Get<IConfiguration>();
                return providedConfiguration == null ? null : providedConfiguration.Get(ConfigurationSection.Site);
            }
        }

        protected override ExecutorResult ExecuteImpl()
        {                        
            // The printer record is loaded by the task's printer id before any report work starts;
            // its name is used for printing and auditing.
            var printer = Storage.Get<Printer>(AuthToken, Task.PrinterOptions.PrinterId);
            using (var data = ReportProvider.Download(Task.ReportId, out string reportName, out string modelId, out int? modelVersion).Copy())
            using (var reader = new StreamReader(data))
            {
                // The evaluation banner is drawn whenever the licensing status is anything other
                // than Activated.
                var prepareParams = new PreparePageDocumentParams
                {
                    AuthToken = AuthToken,
                    ReportReader = reader,
                    ReportName = reportName,
                    ModelId = modelId,
                    ModelVersion = modelVersion,
                    DrawEvaluationBanner = LicensingStatus != Licensing.LicenseStatus.Activated,
                    TaskParameters = Task.Parameters,
                    UserContext = Task.ResolveUserContext(),
                    DataContext = Task.ResolveDataContext()
                };
                CommandProcessingObserver observer;
                // The observer comes back through the out parameter and is later passed to the
                // audit context. Both the document and its PageReport are disposed at the end.
                using (var report = Utils.PreparePageDocument(prepareParams, out observer))
                using (report.PageReport)
                {
                    report.PageReport.Run();
                    // A new GUID on every run gives each print its own cached snapshot, whose id
                    // is returned in the metadata.
                    var snapshotId = Guid.NewGuid().ToString();
                    Utils.CacheReportSnapshot(Cache, Policy, report, snapshotId);

                    var success = false;
                    var mustSkipPrinting = GetDisableEmptyReportsSchedulingSetting();
                    // Reduces to !mustSkipPrinting || !report.IsEmpty. With the setting off, the
                    // report always prints. With it on, a non-empty report prints and an empty one
                    // is skipped, leaving success false.
                    if (!mustSkipPrinting || (mustSkipPrinting && !report.IsEmpty))
                    {
                        // Landscape is passed as true only when the report's paper orientation is
                        // Landscape.
                        PrintingHelper.SetOptions(report.Printer, printer.Name, Task.PrinterOptions,
                            report.PageReport.Report.PaperOrientation == GrapeCity.QuaveRen.PageReportModel.PaperOrientation.Landscape);
                        PrintingHelper.PrintReport(report);
                        success = true;
                    }

                    var auditParams = new AuditHelper.CreateAuditContextParameters
                    {
                        ActionType = Auditing.AuditActionType.PrintReport,
                        ReportDef = report.PageReport,
                        ReportParameters = report.Parameters,
                        Task = Task,
                        PrinterName = printer.Name,
                        CommandObserver = observer,
                        AuthToken = AuthToken,
                        AgentHost = StateProvider.GetHostName()
                    };

                    // Auditing happens whether or not the report was actually printed.
                    AuditHelper.AuditPrinting(auditParams, Site);

                    // Each runtime parameter is paired with the first task parameter that matches
                    // it. First throws InvalidOperationException if the task lacks a match, so
                    // every report parameter needs a task entry. The reported name is the prompt
                    // when one is set, otherwise the name; for example, an empty prompt with name
                    // "Region" gives "Region".
                    var runtimeParameters = report.Parameters.Cast<Parameter>().Select(p => (IReportParameter)new ReportParameter(p, report.PageReport));
                    var taskParameters =
                        runtimeParameters.Select(parameter => new { parameter = parameter, taskParameter = Task.Parameters.First(t => t.Match(parameter)) })
                            .Select(a => new Documents.ReportParameter(string.IsNullOrEmpty(a.parameter.Prompt) ? a.parameter.Name : a.parameter.Prompt, a.taskParameter.Domain, a.taskParameter.Values)).ToList();

                    // "Distributed" carries the success flag, so it is false when printing was
                    // skipped for an empty report.
                    return new ExecutorResult
                    {
                        Metadata = new Dictionary<string, object>
                                   {
                                       {"ReportName", reportName},
                                       {"SnapshotId", snapshotId},
                                       {"Parameters", taskParameters},
                                       {"Distributed", success}
                                   }
                    };
                }
            }
        }

        /// <summary>
        /// False when no site configuration is available; otherwise the
        /// DisableEmptyReportsScheduling value read through GetSafe, with false passed as its
        /// fallback.
        /// </summary>
        private bool GetDisableEmptyReportsSchedulingSetting()
        {
            return SiteConfiguration != null && SiteConfiguration.GetSafe("DisableEmptyReportsScheduling", false);
        }
    }
}
