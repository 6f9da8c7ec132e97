/*
 * Runs a page report and sends it to a stored printer. It downloads the report definition, then
 * prepares and runs the page document with the task's parameters and contexts. The run output is
 * cached under a fresh snapshot id. The report is printed unless the site disables scheduling of
 * empty reports and the report is empty, and an audit entry is written either way. The result
 * metadata holds the report name, the snapshot id, the parameters as displayed with their chosen
 * values, and whether printing happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Licensing;
using IReportParameter = QuaveRen.Server.Runner.Executing.Parameters.IReportParameter;
using PaperOrientation = GrapeCity.QuaveRen.PageReportModel.PaperOrientation;
using Parameter = GrapeCity.QuaveRen.Expressions.ExpressionObjectModel.Parameter;
using Printer = QuaveRen.Server.Documents.Printer;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class PrintDdrReportExecutor : GenericExecutor<PrintReportTask>
    {
        private IReportProvider _provider;

        public IReportProvider ReportProvider
        {
            // Falls back to a registered IReportProvider service, and otherwise creates a
            // ReportLoader once and keeps it in the field; a service found through Get is not
            // stored.
            get { return _provider ?? Get<IReportProvider>() ?? (_provider = new ReportLoader(AuthToken)); }
            set { _provider = value; }
        }

        private IDictionary<string, string> SiteConfiguration
        {
            get
            {
                var configuration = Get<Configuration.IConfiguration>();
                // Returns null when no configuration service is registered;
                // GetDisableEmptyReportsSchedulingSetting treats that as the setting being off.
                return configuration == null ? null : configuration.Get(Configuration.ConfigurationSection.Site);
            }
        }

        protected override ExecutorResult ExecuteImpl()
        {
            // The printer's Name is used both for the print options and for the audit entry.
            var printer = Storage.Get<Printer>(AuthToken, Task.PrinterOptions.PrinterId);
            string reportName;
            string modelId;
            int? modelVersion;
            
            // The stream returned by Copy() is what the reader consumes, and both are disposed
            // when the method leaves.
            using (var reportDef = ReportProvider.Download(Task.ReportId, out reportName, out modelId, out modelVersion).Copy())
            using (var reportReader = new StreamReader(reportDef))
            {
                CommandProcessingObserver commandObserver;
                var prepareParams = new PreparePageDocumentParams
                {
                    AuthToken = AuthToken,
                    ReportReader = reportReader,
                    ReportName = reportName,
                    ModelId = modelId,
                    ModelVersion = modelVersion,
                    DrawEvaluationBanner = LicensingStatus != LicenseStatus.Activated,
                    TaskParameters = Task.Parameters,
                    UserContext = Task.ResolveUserContext(),
                    DataContext = Task.ResolveDataContext()
                };

                using (var report = Utils.PreparePageDocument(prepareParams, out commandObserver))
                using (report.PageReport)
                {
                    report.PageReport.Run();

                    var snapshotId = Guid.NewGuid().ToString();

                    Utils.CacheReportSnapshot(Cache, Policy, report, snapshotId);

                    bool printed = false;

                    var isEmptyReportSchedulingDisabled = GetDisableEmptyReportsSchedulingSetting();

                    // This reduces to: print when the setting is off, or when it is on and the
                    // report is not empty. With the setting on and an empty report, printing is
                    // skipped and Distributed is false.
                    if(!isEmptyReportSchedulingDisabled || (isEmptyReportSchedulingDisabled && !report.IsEmpty))
                    {
                        // The landscape flag comes from the report's own paper orientation, not
                        // from the task's printer options.
                        PrintingHelper.SetOptions(report.Printer, printer.Name, Task.PrinterOptions,
                                                  report.PageReport.Report.PaperOrientation == PaperOrientation.Landscape);
                        PrintingHelper.PrintReport(report);
                        printed = true;
                    }

                    // Auditing runs after the print decision, so a skipped print is still audited
                    // with the Print action type.
                    AuditHelper.AuditPrinting(new AuditHelper.CreateAuditContextParameters
                    {
                        ActionType = AuditActionType.Print,
                        ReportDef = report.PageReport,
                        ReportParameters = report.Parameters,
                        Task = Task,
                        PrinterName = printer.Name,
                        CommandObserver = commandObserver,
                        AuthToken = AuthToken,
                        AgentHost = StateProvider.GetHostName()
                    }, Site);

                    // Each report parameter is paired with the first task parameter whose Match
                    // accepts it; First throws InvalidOperationException if none does. The
                    // displayed name is the prompt when it is non-empty, otherwise the parameter
                    // name.
                    var parameters = report.Parameters.Cast<Parameter>()
                    .Select(p => (IReportParameter)new ReportParameter(p, report.PageReport))
                    .Select(parameter => new { parameter, taskParameter = Task.Parameters.First(t => t.Match(parameter)) })
                    .Select(a => new QuaveRen.Server.Documents.ReportParameter(
                        string.IsNullOrEmpty(a.parameter.Prompt) ? a.parameter.Name : a.parameter.Prompt, 
                        a.taskParameter.Domain, 
                        a.taskParameter.Values))
                    .ToList();

                    return new ExecutorResult
                    {
                        Metadata = new Dictionary<string, object>
                        {
                            { "ReportName", reportName },
                            { "SnapshotId", snapshotId },
                            { "Parameters", parameters },
                            { "Distributed", printed }
                        }
                    };
                }
            }
        }

        private bool GetDisableEmptyReportsSchedulingSetting()
        {
            // A missing configuration and a missing key both read as false, so empty reports are
            // printed by default.
            return SiteConfiguration != null && SiteConfiguration.GetSafe("DisableEmptyReportsScheduling", false);
        }
    }
}
