/*
 * Renders a stored report with a rendering extension chosen by the task, writes the output through
 * a stream provider, and returns the resulting URI with metadata about the run. ExecuteImpl builds
 * the resource provider and calls RenderImpl, which fetches an extension and hands it to DoRender.
 * DoRender downloads and prepares the report, rewrites the task's parameter list in place,
 * resolves the settings and renders, optionally stopping early at a preview page limit. It then
 * caches, audits and reports stream sizes. ExecuteImpl reads the rewritten parameters back from
 * the task and distributes the resources unless an empty-report rule suppresses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.TeslaNb;
using QuaveRen.Server.Scripting;
using QuaveRen.Server.Security.ECJwt;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Utility;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Extensibility.Rendering.Toc;
using GrapeCity.QuaveRen.Rendering.Core;
using StreamExtensions = QuaveRen.Server.Extensions.StreamExtensions;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    sealed class DDRRenderer : GenericExecutor<RenderReportTask>
    {
        /// <summary>
        /// Placeholders are the resource path, the cache salt and the resource name.
        /// </summary>
        private const string DefaultUrlTemplate = "{0}?Salt={1}&Name={2}";
        /// <summary>
        /// Used both as the path and as the Name of the table-of-contents URL built in DoRender.
        /// </summary>
        private const string TocStreamName = "toc.json";

        /// <summary>
        /// Keys read from or written into the rendering settings collection that is passed to the
        /// extension.
        /// </summary>
        private const string SettingsNeedExportSupport = "NeedExportSupport";
        private const string SettingsStreamingEnabled = "StreamingEnabled";
        private const string SettingsTocStream = "TocStream";
        private const string SettingsDocumentId = "DocumentId";
        private const string SettingsProhibitFinalData = "ProhibitFinalData";
        private const string SettingsMetaDocumentId = "metaDocumentId";
        private const string SettingsMetaTocUrl = "metatocUrl";
        private const string SettingsSkipValidation = "SkipValidation";

        /// <summary>
        /// Each extension fetched from this provider in RenderImpl is released again in its finally
        /// block.
        /// </summary>
        private readonly DdrExtensionProvider _extensionProvider = new DdrExtensionProvider();

        private IReportProvider _provider;
        public IReportProvider ReportProvider
        {
            // Falls back to a site service and then to a new ReportLoader; the loader is not
            // stored, so each access without a service builds a fresh one.
            get { return _provider ?? this.Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
        }

        private IRenderingSettingsProvider<IRenderingExtension> _settingsProvider;
        public IRenderingSettingsProvider<IRenderingExtension> SettingsProvider
        {
            // Created lazily and kept; the setter lets a different provider be substituted before
            // rendering.
            get { return _settingsProvider ?? (_settingsProvider = new RenderingSettingsProvider()); }
            set { _settingsProvider = value; }
        }

        public IConfiguration ConfigurationService { get; set; }

        /// <summary>
        /// Null when the site has no IConfiguration service;
        /// GetDisableEmptyReportsSchedulingSetting checks for that.
        /// </summary>
        private IDictionary<string, string> SiteConfiguration
            => this.Get<IConfiguration>()?.Get(ConfigurationSection.Runner);

        protected override ExecutorResult ExecuteImpl()
        {
            using (var iCacheStreamProvider = StreamProviderFactory.Create())
            {
                // The task template's {0} becomes DefaultUrlTemplate, {1} the salt and {2} a
                // literal "{1}"; with no task template the result is DefaultUrlTemplate itself.
                var provider = new ResourceStreamProvider(CacheSalt, Task.Name, string.Format(Task.UrlTemplate ?? "{0}", DefaultUrlTemplate, CacheSalt, "{1}"), iCacheStreamProvider);
                var renderingInfo = RenderImpl(provider, AccessionCode);
                // Each rendered parameter must match an entry in Task.Parameters (rewritten by
                // DoRender), or First throws; the prompt is shown in preference to the name.
                var reportParameters = renderingInfo.ReportParameters
                    .Select(parameter => new {parameter , taskParameter = Task.Parameters.First(t => t.Match(parameter))})
                    .Select(a => new ReportParameter(string.IsNullOrEmpty(a.parameter.Prompt) ? a.parameter.Name : a.parameter.Prompt, a.taskParameter.Domain, a.taskParameter.Values))
                    .ToList();

                var resources = provider.Resources
                  .Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)
                  {
                      Metadata =
                        {
                          {ResourceInfoMetadataKey.ReportName, renderingInfo.ReportName},
                          {ResourceInfoMetadataKey.ExecutionTime, renderingInfo.ExecutionTime},
                          {ResourceInfoMetadataKey.Parameters, reportParameters}
                        }
                  }).ToArray();

                bool distributed = false;
                bool disableEmptyReportsScheduling = GetDisableEmptyReportsSchedulingSetting();
                // Equivalent to distributing unless the setting is on and the report is empty;
                // IsEmptyReport is only set for scheduled runs, so other runs always distribute.
                if (!disableEmptyReportsScheduling || disableEmptyReportsScheduling && !renderingInfo.IsEmptyReport)
                {
                    Distribute(resources);
                    distributed = true;
                }

                // First throws if rendering produced no resources.
                return new ExecutorResult
                {
                    Uri = resources.First().Uri,
                    Metadata = new Dictionary<string, object>
                    {
                        {"ReportName", renderingInfo.ReportName},
                        {"SnapshotId", renderingInfo.SnapshotId},
                        {"Parameters", reportParameters},
                        {"Distributed", distributed},
                        {"StreamLength", renderingInfo.StreamLength},
                        {"PreviewPages", renderingInfo.PreviewPages}
                    }
                };

            }
        }

        private bool GetDisableEmptyReportsSchedulingSetting()
        {
            // A missing or unparsable value counts as false.
            return (SiteConfiguration != null && SiteConfiguration.GetSafe<bool,string>("DisableEmptyReportsScheduling", false));
        }

        private RenderingInfo RenderImpl(ResourceStreamProvider provider, string requestId)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            // An empty extension name is rejected before any extension is fetched.
            if (string.IsNullOrEmpty(Task.Extension))
                throw new ArgumentNullException("extension");
            using (var analyzer1 = new MethodTraceBlock(DiagContext.Runner, typeof(DDRRenderer), "RenderImpl"))
            {
                var extensionInstance = _extensionProvider.FetchExtension(Task.Extension);
                // The thread culture is saved so that culture changes made during rendering do not
                // outlast the render on this thread.
                var cultureInfo = Thread.CurrentThread.CurrentCulture;
                try
                {
                    DiagContext.Runner.TraceInformation("Report is rendering using " + Task.Extension + " extension.");
                    // The finally block runs even on cancellation or an abort, so the extension is
                    // always released.
                    return DoRender(extensionInstance, provider, requestId);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = cultureInfo;
                    _extensionProvider.ReleaseExtension(extensionInstance);
                    DiagContext.Runner.TraceInformation("Report is rendered using " + Task.Extension + " extension.");
                }
            }
        }

        /// <summary>
        /// Returns report name, start time, parameters, snapshot id, empty flag, output size and
        /// preview page count for ExecuteImpl to publish.
        /// </summary>
        private RenderingInfo DoRender(IReportExtension<IRenderingExtension> extensionInstance, StreamProvider provider, string requestId)
        {
            IRenderingExtension instance = extensionInstance.Instance;
            var now = DateTime.Now;
            bool isEmptyReport = false;
            string reportName;
            string modelId;
            int? modelVersion;

            // The downloaded report passes through StreamExtensions.Copy, and both the stream and
            // its reader are disposed when the render finishes.
            using (var sourceReport = StreamExtensions.Copy(ReportProvider.Download(Task.ReportId, out reportName, out modelId, out modelVersion)))
            using (var sourceReader = new StreamReader(sourceReport))
            {
                var prepareParams = new PreparePageDocumentParams
                {
                    AuthToken = AuthToken,
                    ReportReader = sourceReader,
                    ReportName = reportName,
                    ModelId = modelId,
                    ModelVersion = modelVersion,
                    DrawEvaluationBanner = LicensingStatus != Licensing.LicenseStatus.Activated,
                    TaskParameters = Task.Parameters,
                    UserContext = Task.ResolveUserContext(),
                    DataContext = Task.ResolveDataContext()
                };

                // The command observer captured here is passed on to auditing after rendering.
                var pageDoc = Utils.PreparePageDocument(prepareParams, out var commandObserver);
                using (var report = pageDoc)
                using (report.PageReport)
                {
                    var taskParameters = Task.Parameters;

                    // Each report parameter is converted using the domain of its matching task
                    // parameter, defaulting to the Report domain when none matches.
                    var updatedParameters =
                        report.Parameters
                            .Select(p => new
                            {
                                p,
                                taskParameter = taskParameters.Find(x => x.Match(p))
                            })
                            .Select(a => a.p.Convert(a.taskParameter?.Domain ?? ReportParameterDomain.Report))
                            .ToList();
                    // The list is replaced in place, so Task.Parameters now holds the converted
                    // parameters that ExecuteImpl later matches against.
                    taskParameters.Clear();
                    taskParameters.AddRange(updatedParameters);

                    // Extension defaults come first, and task-level extension settings override
                    // them key by key.
                    var settings = ResolveSettings(pageDoc, extensionInstance);

                    // Null when the task definition is not a RenderReportTask; every later check
                    // guards for that.
                    var renderTask = WorkDefinition.TaskDefinition as RenderReportTask;
                    if (renderTask != null && renderTask.FromSchedule)
                    {
                        bool skipValidation = false;
                        // A missing or unparsable app setting leaves skipValidation false, and the
                        // value is stored as "True" or "False".
                        bool.TryParse(ConfigurationManager.AppSettings["SkipParametersValidationInScheduleTasks"],
                            out skipValidation);
                        settings[SettingsSkipValidation] = skipValidation.ToString();
                    }

                    string cacheId = null;

                    if (settings.Get(SettingsNeedExportSupport, false))
                    {
                        // One new id serves as both document ids, as the cache key for the
                        // snapshot and as the SnapshotId returned to the caller.
                        cacheId = Guid.NewGuid().ToString();
                        settings[SettingsMetaDocumentId] = settings[SettingsDocumentId] = cacheId;
                    }

                    if (settings.Get(SettingsStreamingEnabled, false))
                    {
                        // Wrapping the provider lets pages be streamed as they are produced; the
                        // wrapper is stopped on cancellation and completed in the finally block
                        // below.
                        provider = new PagingStreamProvider(provider, ChunkTracker, WorkDefinition.TaskId);
                    }

                    if (settings.Get(SettingsTocStream, false))
                    {
                        // For example, a salt of "abc" gives "toc.json?Salt=abc&Name=toc.json".
                        settings[SettingsMetaTocUrl] = string.Format(DefaultUrlTemplate, TocStreamName, CacheSalt, TocStreamName);
                    }

                    // previewPages stays 0 unless rendering is stopped early, in which case it
                    // becomes the last page number seen.
                    var previewPages = 0;
                    var currentPage = 0;

                    try
                    {
                        try
                        {
                            RenderingPageEventHandler rhandler = null;
                            var jobCancellationToken = GetCancellationToken();
                            // Only a paging provider is stopped; for a plain provider the callback
                            // does nothing.
                            jobCancellationToken.Register(() => (provider as PagingStreamProvider).IfNotNull(p => p.Stop()));
                            {
                                // Only extensions exposing the internal interface raise PageReady,
                                // so the preview limit and in-render cancellation checks apply
                                // only to them.
                                var rRenderingExtension = instance as IRenderingExtensionInternal;
                                if (rRenderingExtension != null)
                                {
                                    IRenderingExtensionInternal iRenderingExtensionInternal = rRenderingExtension;
                                    if (rhandler == null)
                                        rhandler = delegate (object sender, RenderingPageEventArgs args)
                                        {
                                            // With PreviewPages 5, page 6 calls Cancel(); the next
                                            // check throws OperationCanceledException if the job
                                            // token is then cancelled, which the catch below
                                            // handles.
                                            currentPage = args.CurrentPage;
                                            if (renderTask != null && renderTask.PreviewPages > 0 && args.CurrentPage > renderTask.PreviewPages)
                                            {
                                                Cancel();
                                            }

                                            if (jobCancellationToken.IsCancellationRequested)
                                            {
                                                jobCancellationToken.ThrowIfCancellationRequested();
                                            }
                                        };
                                    iRenderingExtensionInternal.PageReady +=
                                        rhandler;
                                }
                            }
                            report.Render(instance, provider, settings);
                            if (renderTask != null && renderTask.FromSchedule)
                            {
                                // Emptiness is recorded only for scheduled runs, which limits the
                                // empty-report rule in ExecuteImpl to them.
                                isEmptyReport = report.IsEmpty;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled render still returns its partial output unless
                            // ProhibitFinalData is set, in which case the thread is aborted
                            // instead of returning.
                            var prohibitFinalData = settings.Get(SettingsProhibitFinalData, false);
                            previewPages = currentPage;
                            if (prohibitFinalData)
                            {
                                #pragma warning disable //warning CS0618
                                Thread.CurrentThread.Abort();
                            }
                        }

                        // Adds the length of the primary stream to the summed lengths of the
                        // secondary streams; the total is reported as StreamLength.
                        var rRoas = provider.GetPrimaryStream()
                            .IfNotNull(x => x.OpenStream().IfNotNull(y => y.Length))
                            + provider.GetSecondaryStreams()
                                .Sum(
                                    secondaryStream =>
                                        secondaryStream.OpenStream().IfNotNull(x => x.Length));

                        if (settings.Get(SettingsTocStream, false)) //toc stream handle
                        {
                            // The table of contents is built from metadata the extension gathered
                            // during rendering and written through the same provider.
                            TocSerializer.CreateJsonStream(provider, instance.ExtractMetadata());
                        }

                        if (settings.Get(SettingsNeedExportSupport, false)) //cache related
                        {
                            // The snapshot is cached under the id generated before rendering.
                            Utils.CacheReportSnapshot(Cache, Policy, report, cacheId);
                        }

                        // Auditing runs after both complete and cancelled renders that reach this
                        // point.
                        Audit(requestId, report, commandObserver);
                        // Parameters are taken from the rendered report, not from the task list.
                        return new RenderingInfo(report.PageReport.Report.Name, now, report.Parameters.Cast<Parameter>().Select(p => new ReportParameter(p, report.PageReport) as IReportParameter).ToList(),
                            cacheId, isEmptyReport,
                             rRoas, previewPages);
                    }
                    finally
                    {
                        (provider as PagingStreamProvider).IfNotNull(p => p.Complete());
                    }
                }
               
            }
        }

        /// <summary>
        /// Builds the audit context up front and passes a factory that creates the record, with the
        /// request id as its Id.
        /// </summary>
        private void Audit(string requestId, GrapeCity.QuaveRen.Document.PageDocument report, CommandProcessingObserver commandObserver)
        {
            var auditParams =
                new AuditHelper.CreateAuditContextParameters
                {
                    ActionType = AuditActionType.RenderReport,
                    ReportDef = report.PageReport,
                    ReportParameters = report.Parameters,
                    Task = Task,
                    CommandObserver = commandObserver,
                    AuthToken = AuthToken,
                    AgentHost = StateProvider.GetHostName(),
                };

            Audit(() =>
            {
                return new AuditRecord
                {
                    Id = requestId,
                    OperationContext = AuditHelper.CreateReportTaskAuditContext(auditParams)
                };
            });
        }

        private ChunkTrackerFacade ChunkTracker
        {
            // Null when there is no site or it provides no chunk tracker.
            get { return Site.IfNotNull(s => s.Get<ChunkTrackerFacade>()); }
        }

        private NameValueCollection ResolveSettings(GrapeCity.QuaveRen.Document.PageDocument report, IReportExtension<IRenderingExtension> extension)
        {
            var task = Task;
            // The defaults depend on whether the page report is an FPL report.
            return ApplyExtraSettings(
                SettingsProvider.GetDefaultSettings(extension, report.PageReport.IsFplReport()),
                task.ExtensionSettings);
        }

        protected override void RegisterServicesSponsor()
        {
            base.RegisterServicesSponsor();
            // The chunk tracker is sponsored and unsponsored together with the base services.
            ChunkTracker.RegisterSponsor(this);
        }

        protected override void UnregisterServicesSponsor()
        {
            base.UnregisterServicesSponsor();
            ChunkTracker.UnregisterSponsor(this);
        }

        /// <summary>
        /// Mutates and returns the same collection; later pairs overwrite earlier ones with the
        /// same key, and null extra settings leave it unchanged.
        /// </summary>
        private static NameValueCollection ApplyExtraSettings(NameValueCollection settings, IEnumerable<KeyValuePair<string, string>> extraSettings)
        {
            if (extraSettings != null)
            {
                foreach (var pair in extraSettings)
                {
                    settings[pair.Key] = pair.Value;
                }
            }
            return settings;
        }

    }
}
