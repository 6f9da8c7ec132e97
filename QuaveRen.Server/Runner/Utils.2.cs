/*
 * Holds helpers for the report runner: turning a report stream into a parameterized PageDocument,
 * caching snapshots, reshaping report errors, building a default task policy, choosing executor
 * options and reading layout metadata from a renderer. PreparePageDocument is the main path. It
 * loads the report, sets the thread culture, binds the model, parameters and contexts, rejects
 * missing required parameters and then parses the supplied values. CacheReportSnapshot hands a
 * snapshot writer to CacheDataSnapshot, which writes into a cache value's stream and stores it
 * under the document id.
 */
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing;
using System;
using System.IO;
using System.Linq;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Extensibility.Layout;
using QuaveRen.Server.Runner.Resources;
using System.Threading;
using GrapeCity.QuaveRen.PageReportModel;
using Report = QuaveRen.Server.Documents.Report;
using ReportParameter = GrapeCity.QuaveRen.PageReportModel.ReportParameter;
using System.Globalization;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner
{
    internal static class Utils
    {
        /// <summary>
        /// Each invalid file-name character is replaced in turn, so "a/b" with "_" becomes "a_b".
        /// An empty replacement simply removes these characters.
        /// </summary>
        public static string FileNameReplaceRestrictedSymbols(string input, string replacement)
        {
            string restrictedChars = new string(Path.GetInvalidFileNameChars());
            var reserved = restrictedChars.Aggregate(
                input,
                (current, c) => current.Replace(c.ToString(CultureInfo.InvariantCulture), replacement));

            return reserved;
        }

        public static bool IsFplReport(PageReport report)
        {
            if (report != null && report.Report.Body != null)
            {
                var items = report.Report.Body.ReportItems;
                // A fixed-page report has exactly one body item, and that item is a FixedPage. A
                // null report, body or item list yields false.
                return items != null && items.Count == 1 && items[0] is FixedPage;
            }

            return false;
        }

        public static PageDocument PreparePageDocument(PreparePageDocumentParams parameters, out CommandProcessingObserver commandObserver)
        {
            // The report is created outside the try block so the catch can dispose it if any later
            // step fails.
            PageReport report = new PageReport { ConfigurationProvider = new Executing.DDR.ConfigurationProvider() };

            try
            {
                // Wraps the report's current locator together with the auth token, and does so
                // before Load reads the report.
                report.ResourceLocator = new StorageResourceLocator(report.ResourceLocator, parameters.AuthToken);
                report.Load(parameters.ReportReader);

                CultureInfo culture = ReportExtension.GetReportCulture(report);
                // Changes the culture of the calling thread for the rest of its work, and passes
                // the same culture to ParameterExtension.Parse below.
                Thread.CurrentThread.CurrentCulture = culture;

                ReportExtension.UpdateSemanticDataSourceConnection(report, parameters.ModelId, parameters.ModelVersion);
                report.Report.Name = parameters.ReportName;
                ReportExtension.UpdateParametersOnSelectAll(report, parameters.TaskParameters, true);
                ReportExtension.RegisterUserContext(report, parameters.UserContext);
                ReportExtension.RegisterDynamicDateContext(report);

                PageDocument document = report.Document;

                if (parameters.DrawEvaluationBanner)
                {
                    document.SetEvaluationMessage(SR.EvaluationBannerText);
                }

                // The out value is assigned only on success; on failure the exception propagates
                // and the caller gets no observer.
                commandObserver = new CommandProcessingObserver();
                ReportExtension.CreateDataSourceContext(document.PageReport, parameters.DataContext, commandObserver, parameters.AuthToken);

                // A parameter counts as unset when it is not nullable, has no defaults and no task
                // parameter matches it. For example, unmatched prompts "Region" and "Year" produce
                // a message listing "Region, Year".
                var unset = document.Parameters
                    .Where(x => !x.Nullable && x.DefaultValues.Count == 0 && !parameters.TaskParameters.Any(tp => ReportExtension.Match(tp, x)))
                    .Select(x => x.Prompt)
                    .ToArray();
                if (unset.Length > 0)
                {
                    throw new Exception(string.Format(SR.UnspecifiedParametersError, string.Join(", ", unset)));
                }

                foreach (var parameterRuntime in document.Parameters)
                {
                    // The first matching task parameter wins. Runtime parameters with no match
                    // keep their own values and defaults.
                    var serverParameter = parameters.TaskParameters.FirstOrDefault(x => ReportExtension.Match(x, parameterRuntime));

                    if (serverParameter != null)
                    {
                        var dataDomain = ReportExtension.GetPararameterDateDomain(document.PageReport, serverParameter.Name);
                        // First throws if no parameter in the report definition has the runtime
                        // parameter's name.
                        var parameterReport = document.PageReport.Report.ReportParameters.Cast<ReportParameter>().First<ReportParameter>(p => p.Name == parameterRuntime.Name);
                        ParameterExtension.Parse(parameterRuntime, parameterReport, serverParameter, culture, dataDomain);
                    }
                }

                return document;
            }
            catch
            {
                report.Dispose();
                throw;
            }
        }

        public static void CacheReportSnapshot(ILocalCache cache, ITaskPolicy policy, PageDocument report, string documentId)
        {
            // Full persist options put the complete document state into the snapshot.
            Action<Stream> saveSnapshot = (stream) => report.SaveSnapshot(stream, PersistOptions.Full);
            CacheDataSnapshot(cache, policy, saveSnapshot, documentId);
        }

        public static void CacheDataSnapshot(ILocalCache cache, ITaskPolicy policy, Action<Stream> saveSnapshot, string documentId)
        {
            // Without a cache or a document id, nothing is written and the call returns silently.
            if (cache == null || documentId == null)
            {
                return;
            }

            ICacheValue cacheValue = cache.RequestCacheValue("application/vnd.quaveren.snapshot+json");

            // The snapshot is written fully before the insert, and the stream is disposed only
            // after the insert. The expiration is null when the policy or its cache policy is
            // absent.
            using (var stream = cacheValue.Value)
            {
                saveSnapshot(stream);
                cache.Insert(documentId, CacheItemPriority.High, policy?.CachePolicy?.Expiration, cacheValue);
            }
        }

        public static ReportException RewrapReportException(ReportException reportsException)
        {
            // The generic "unexpected error" wrapper is replaced by a new exception carrying the
            // inner message, with the inner exception kept as its cause. Any other exception is
            // returned unchanged.
            if (reportsException.Message.StartsWith("An unexpected error occurred.") && reportsException.InnerException != null)
            {
                return new ReportException(reportsException.InnerException.Message, reportsException.InnerException);
            }

            return reportsException;
        }

        public static ITaskPolicy CreateDefaultTaskPolicy()
        {
            // Cached results expire one hour after this call, measured in UTC.
            return new TaskPolicy(new TaskCachePolicy(new Expiration(DateTime.UtcNow.AddHours(1), null)), null);
        }

        public static ExecutorSpecialization GetExecutorSpecialization(
            Func<IDocumentSession> sessionFactory,
            ITaskDefinition task)
        {
            var es = new ExecutorSpecialization();
            var report = task as ReportTask;

            // Only RDL report tasks are examined; any other task gets a default specialization.
            if (report != null && report.ReportType == ReportEngineType.RDL)
            {
                using (var session = sessionFactory())
                {
                    try
                    {
                        var key = KeyFor.Report(report.ReportId);
                        var reportDocument = session.Get<Report>(key.Id, key.Version);
                        // A code-based report turns on code-based rendering and passes along the
                        // assembly resource id it needs.
                        if (reportDocument != null && reportDocument.Value.Type == ReportType.CodeBased)
                        {
                            es.ForCodeBasedReportRender = true;
                            es.AssemblyResourceId = reportDocument.Value.AssemblyResourceId;
                        }
                    }
                    catch (FormatException e)
                    {
                        // A FormatException from building the key or from the lookup is only
                        // traced as a warning, and the default specialization is returned.
                        DiagContext.Runner.TraceWarning($"Unexpected format of report id '{report.ReportId}': {e.Message}");
                    }
                }
            }

            return es;
        }

        internal static IMetadataDictionary ExtractMetadata(IRenderingExtension renderer)
        {
            // An HTML renderer exposes its metadata directly. Otherwise the internal interface's
            // layout tree supplies it, and the result is null when neither applies.
            var htmlRenderer = renderer as HtmlRenderingExtension;
            if (htmlRenderer != null)
                return htmlRenderer.LayoutMetadata;

            var rendererInternal = renderer as IRenderingExtensionInternal;
            return rendererInternal?.LayoutTree?.MetadataDictionary;
        }
    }
}
