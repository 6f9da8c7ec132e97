/*
 * Helpers for running reports. PreparePageDocument loads a page report into a document, setting
 * culture, the model connection and the user context, and it checks and parses the task
 * parameters. Snapshots are written into the local cache under a document id. Executor
 * specialization is chosen for code-based AR reports. Smaller helpers clean file names, unwrap a
 * vague report exception, build a one-hour default task policy and read layout metadata from a
 * renderer.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using QuaveRen.Server.Runner.Executing.DDR;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ReportConfigurationProvider = QuaveRen.Server.Runner.Executing.DDR.ConfigurationProvider;
using PageReport = GrapeCity.QuaveRen.PageReport;
using FixedPage = GrapeCity.QuaveRen.PageReportModel.FixedPage;
using ReportParameterDefinition = GrapeCity.QuaveRen.PageReportModel.ReportParameter;
using TeslaDb.Common;
using ICacheValue = QuaveRen.Server.Caching.ICacheValue;
using CacheItemPriority = QuaveRen.Server.Caching.CacheItemPriority;
using Expiration = QuaveRen.Server.Implementation.Expiration;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.Server.Runner {
    internal static class Utils {
        public static string FileNameReplaceRestrictedSymbols(string input, string replacement) {
            // Each invalid file-name character is replaced in turn. On Windows, "a/b:c" with "_"
            // becomes "a_b_c", and a multi-character replacement is allowed.
            var restrictedCharacters = new string(Path.GetInvalidFileNameChars());
            return restrictedCharacters.Aggregate(input, (current, c) => current.Replace(c.ToString(), replacement));
        }

        public static bool IsFplReport(PageReport report) {
            // A report counts as a fixed page layout only when its body holds exactly one item and
            // that item is a FixedPage.
            if ((report == null) || (report.Report.Body == null))
                return false;

            var rptCollection = report.Report.Body.ReportItems;
            return (rptCollection != null) && (rptCollection.Count == 1) && (rptCollection[0] is FixedPage);
        }

        public static PageDocument PreparePageDocument(PreparePageDocumentParams parameters,
            out CommandProcessingObserver commandObserver) {
            // The PageReport is disposed only on failure. On success it stays reachable through
            // document.PageReport, so the caller owns it.
            var pageReport = new PageReport {ConfigurationProvider = new ReportConfigurationProvider()};
            try {
                // The existing locator is wrapped before Load so that resources met during loading
                // resolve through storage with the same token.
                pageReport.ResourceLocator = new StorageResourceLocator(pageReport.ResourceLocator, parameters.AuthToken);
                pageReport.Load(parameters.ReportReader);

                CultureInfo cultureInfo = pageReport.GetReportCulture();
                // The thread culture stays changed after return, and the same culture is used
                // below to parse parameter values.
                Thread.CurrentThread.CurrentCulture = cultureInfo;

                pageReport.UpdateSemanticDataSourceConnection(parameters.ModelId, parameters.ModelVersion);

                // ReportDefinition.ToXml() restore changed Report.Name to original in the SaveState
                pageReport.Report.Name = parameters.ReportName;

                pageReport.UpdateParametersOnSelectAll(parameters.TaskParameters, true);

                pageReport.RegisterUserContext(parameters.UserContext);
                pageReport.RegisterDynamicDateContext();

                var document = pageReport.Document;

                if (parameters.DrawEvaluationBanner)
                    document.SetEvaluationMessage(Resources.SR.EvaluationBannerText);

                commandObserver = new CommandProcessingObserver();
                // Data sources get the caller's data context and the new observer, which is handed
                // back through the out parameter.
                document.PageReport.CreateDataSourceContext(parameters.DataContext, commandObserver, parameters.AuthToken);

                var sourceParameters = document.Parameters;
                // named parameter don't match to AR parameter instance and cannot be used to produce an error with the name of parameter.
                var unspecifiedParameters = sourceParameters
                    .Where(x => !x.Nullable && x.DefaultValues.Count == 0 && !parameters.TaskParameters.Any(tp => tp.Match(x)))
                    .Select(x => x.Prompt).ToArray();

                // Example: a parameter that is not nullable, has no defaults, has no matching task
                // parameter and has the prompt "Region" puts "Region" in the error. All such
                // prompts are joined with ", ".
                if (unspecifiedParameters.Length > 0)
                    throw new Exception(string.Format(SR.UnspecifiedParametersError, string.Join(", ", unspecifiedParameters)));

                // Only parameters with a matching task parameter are parsed; the rest keep their
                // report values. First throws InvalidOperationException if no definition has the
                // runtime parameter's name.
                foreach (var parameterRuntime in sourceParameters) {
                    var parameterTask = parameters.TaskParameters.FirstOrDefault(x => x.Match(parameterRuntime));
                    if (parameterTask != null) {
                        var domain = document.PageReport.GetPararameterDateDomain(parameterTask.Name);
                        var parameterDefinition =
                            document.PageReport.Report.ReportParameters.Cast<ReportParameterDefinition>().First(p => p.Name == parameterRuntime.Name);
                        parameterRuntime.Parse(parameterDefinition, parameterTask, cultureInfo, domain);
                    }
                }

                return document;
            }
            catch {
                // The report is disposed and the original exception is rethrown with its stack
                // trace.
                pageReport.Dispose();
                throw;
            }
        }

        public static void CacheReportSnapshot(ILocalCache cache, ITaskPolicy policy, PageDocument report,
            string documentId) {

            // The local function adapts the document to the stream callback that CacheDataSnapshot
            // expects.
            void SaveSnapshot(Stream stream) { report.SaveSnapshot(stream, PersistOptions.Performance); }

            CacheDataSnapshot(cache, policy, SaveSnapshot, documentId);
        }

        public static void CacheDataSnapshot(ILocalCache cache, ITaskPolicy policy, Action<Stream> saveSnapshot,
            string documentId) {
            // A null cache or a null document id makes this a no-op, so nothing is cached.
            if (cache == null)
                return;

            if (documentId == null)
                return;

            const string snapshotContentType = "application/vnd.quaveren.snapshot+json";
            // The cache value's stream is filled first and then inserted under documentId.
            // Expiration is null when there is no policy or cache policy, and the stream is
            // disposed after insertion.
            var cacheValue = cache.RequestCacheValue(snapshotContentType);
            using (var snapshotStream = cacheValue.Value) {
                saveSnapshot(snapshotStream);
                cache.Insert(documentId, CacheItemPriority.Default, policy?.CachePolicy?.Expiration, cacheValue);
            }
        }

        public static ReportException RewrapReportException(ReportException reportsException) {
            // GC.PageReport.EvaluateParameterValues throws an exception with meaningless text if 
            // executing of SQL for AvailableValues failed because user does not have a permission to select from one of tables.
            // We replace such messages with the exception message from inner exception.
            if (reportsException.Message.StartsWith("An unexpected error occurred.") && reportsException.InnerException != null) {
                // Only one level is unwrapped, and the original inner exception stays attached as
                // the inner exception.
                return new ReportException(reportsException.InnerException.Message, reportsException.InnerException);
            }

            return reportsException;
        }

        /// <summary>
        /// Expires one hour after creation, counted in UTC.
        /// </summary>
        public static ITaskPolicy CreateDefaultTaskPolicy() => new TaskPolicy(new TaskCachePolicy(new Expiration(DateTime.UtcNow.AddHours(1), null)), null);

        public static ExecutorSpecialization GetExecutorSpecialization(Func<IDocumentSession> sessionFactory, ITaskDefinition task) {
            var specialization = new ExecutorSpecialization();
            // Only AR report tasks open a session; every other task gets a default specialization.
            // A FormatException from parsing the report key is logged as a warning, while other
            // exceptions propagate.
            if ((task is ReportTask rt) && (rt.ReportType == ReportEngineType.AR))
                using (var session = sessionFactory())
                    try {
                        var key = KeyFor.Report(rt.ReportId);
                        var report = session.Get<Report>((DocumentId)key.Id, key.Version);
                        if ((report != null) && (report.Value.Type == ReportType.CodeBased)) {
                            specialization.ForCodeBasedReportRender = true;
                            specialization.AssemblyResourceId = report.Value.AssemblyResourceId;
                        }
                    }
                    catch (FormatException exception) {
                        DiagContext.Runner.TraceWarning($"Unexpected format of report id '{rt.ReportId}': {exception.Message}");
                    }
            return specialization;
        }

        internal static IMetadataDictionary ExtractMetadata(IRenderingExtension renderer) {
            // HtmlRenderingExtension is matched first. Other internal renderers give their layout
            // tree's dictionary, or null when there is no tree, and any other renderer gives null.
            switch (renderer) {
                case HtmlRenderingExtension html:
                    return html.LayoutMetadata;
                case IRenderingExtensionInternal internalRenderer:
                    return internalRenderer.LayoutTree?.MetadataDictionary;
            }

            return null;
        }
    }
}
