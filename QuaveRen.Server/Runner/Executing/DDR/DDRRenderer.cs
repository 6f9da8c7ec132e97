/*
 * Renders a stored report with the rendering extension the task names, writes the output into
 * cache-backed resource streams, and returns the first resource's URI with the report name,
 * snapshot id, parameters and sizes. ExecuteImpl builds the stream provider, and RenderImpl
 * fetches and releases the extension around DoRender. DoRender downloads the report, rebuilds the
 * task's parameter list from the report's own parameters, resolves extension settings, renders and
 * then audits. ExecuteImpl later matches the rendered parameters against that rebuilt list, and
 * distributes the resources unless empty scheduled reports are configured to be skipped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Runner.TeslaNb;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using Newtonsoft.Json;
using IConfiguration = QuaveRen.Server.Configuration.IConfiguration;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;
namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class DDRRenderer : GenericExecutor<RenderReportTask>
    {
        #region constant
        /// <summary>
        /// The placeholders are the base name, the cache salt and the resource name; ExecuteImpl
        /// fills only the salt, while DoRender fills all three to build the table-of-contents URL.
        /// </summary>
        private const string DefaultUrlTemplate = "{0}?Salt={1}&Name={2}";
        private const string TocStreamName = "toc.json";
        private const string SettingsNeedExportSupport = "NeedExportSupport";
        private const string SettingsStreamingEnabled = "StreamingEnabled";
        private const string SettingsTocStream = "TocStream";
        private const string SettingsDocumentId = "DocumentId";
        private const string SettingsProhibitFinalData = "ProhibitFinalData";
        private const string SettingsMetaDocumentId = "metaDocumentId";
        private const string SettingsMetaTocUrl = "metatocUrl";
        private const string SettingsSkipValidation = "SkipValidation";
        #endregion

        #region Private fields
        /// <summary>
        /// Hands out extension instances by name; each one fetched in RenderImpl is handed back in
        /// its finally block.
        /// </summary>
        private readonly DdrExtensionProvider _extensionProvider = new DdrExtensionProvider();
        private IReportProvider _provider;
        private IRenderingSettingsProvider<IRenderingExtension> _settingsProvider;
        #endregion // Private fields

        #region Properties
        public IReportProvider ReportProvider
        {
            // Prefers an assigned provider, then one registered with the executor's services, and
            // otherwise builds a new ReportLoader with the auth token on every access.
            get { return _provider ?? Get<IReportProvider>() ?? new ReportLoader(AuthToken); }
        }

        public IRenderingSettingsProvider<IRenderingExtension> SettingsProvider
        {
            // Created on first read and cached; the setter lets another provider replace the
            // default.
            get { return _settingsProvider ?? (_settingsProvider = new RenderingSettingsProvider()); }
            set { _settingsProvider = value; }
        }

        public IConfiguration ConfigurationService { get; set; }

        private IDictionary<string, string> SiteConfiguration
        {
            // Looked up on each access; null when no IConfiguration service is registered,
            // otherwise the Api section.
            get
            {
                var siteConfig = this.Get<IConfiguration>();
                if (siteConfig == null)
                {
                    return null;
                }

                return siteConfig.Get(ConfigurationSection.Api);
            }
        }
        #endregion
        #region TaskExecutor methods

        protected override ExecutorResult ExecuteImpl()
        {
            using( var resourceStreams = StreamProviderFactory.Create() )
            {
                // Passing "{0}" and "{1}" as format arguments keeps those placeholders for the
                // stream provider while filling in the salt; with the default template and salt
                // abc the result is "{0}?Salt=abc&Name={1}".
                var streamProvider = new ResourceStreamProvider( CacheSalt, Task.Name,
                    string.Format(Task.UrlTemplate ?? DefaultUrlTemplate, "{0}", CacheSalt, "{1}"),
                    resourceStreams );

                // AccessionCode serves as the request id, which later becomes the audit record id.
                RenderingInfo renderingInfo = RenderImpl(streamProvider, AccessionCode);

                // Each rendered parameter is paired with the task parameter it matches, and that
                // task parameter supplies the domain and values; First throws if none matches. The
                // prompt is the display name when present, otherwise the parameter name.
                var reportParameters = renderingInfo.ReportParameters.Select( parameter =>
                    new { parameter, taskParameter = Task.Parameters.First( t => t.Match( parameter ) ) } )
                    .Select( a =>
                        new QuaveRen.Server.Documents.ReportParameter( string.IsNullOrEmpty( a.parameter.Prompt ) ? a.parameter.Name : a.parameter.Prompt,
                            a.taskParameter.Domain, a.taskParameter.Values ) )
                    .ToList();

                // Every resource carries the same report name, execution time and parameter list
                // as metadata.
                var resources = streamProvider.Resources.Select( x => new ResourceInfo( x.Name, x.MimeType, x.Uri.ToString(), x.CacheId )
                {
                    Metadata =
                                {
                                    {ResourceInfoMetadataKey.ReportName, renderingInfo.ReportName},
                                    {ResourceInfoMetadataKey.ExecutionTime, renderingInfo.ExecutionTime},
                                    {ResourceInfoMetadataKey.Parameters, reportParameters}
                                }
                } )
                    .ToArray();
                bool distributed = false;
                bool disableEmptyReportsScheduling = GetDisableEmptyReportsSchedulingSetting();
                // This amounts to distributing unless the setting is on and the report is empty.
                // IsEmptyReport is set only for scheduled tasks, so other tasks are always
                // distributed.
                if( !disableEmptyReportsScheduling || ( disableEmptyReportsScheduling && !renderingInfo.IsEmptyReport ) )
                {
                    Distribute( resources );
                    distributed = true;
                }

                // The first resource's URI is used, so rendering must have produced at least one
                // resource; First throws on an empty array.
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
            // False when there is no site configuration, or when the setting is absent, which is
            // read as false.
            return ( SiteConfiguration != null && SiteConfiguration.GetSafe( "DisableEmptyReportsScheduling", false ) );
        }
        #endregion

        #region Render Report to Stream
        private RenderingInfo RenderImpl(ResourceStreamProvider provider, string requestId)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            // The task must name a rendering extension; that name selects the instance fetched
            // below.
            if (string.IsNullOrEmpty(Task.Extension))
            {
                throw new ArgumentNullException("extension");
            }

            using (new MethodTraceBlock(DiagContext.Runner, typeof(DDRRenderer), "RenderImpl"))
            {
                var extensionInstance = _extensionProvider.FetchExtension(Task.Extension);

                // The culture is saved so that any change made during rendering is undone in
                // finally, even when rendering throws.
                var currentCultureInfo = Thread.CurrentThread.CurrentCulture;
                try
                {
                    DiagContext.Runner.TraceInformation("Report is rendering using " + Task.Extension + " extension.");
                    return DoRender(extensionInstance, provider, requestId);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = currentCultureInfo;
                    // Releasing in finally returns the extension whether rendering succeeded, was
                    // cancelled or failed.
                    _extensionProvider.ReleaseExtension(extensionInstance);
                    DiagContext.Runner.TraceInformation("Report is rendered using " + Task.Extension + " extension.");
                }
            }
        }

        private RenderingInfo DoRender(IReportExtension<IRenderingExtension> extensionInstance,
                                       StreamProvider provider,
                                       string requestId)
        {
            var extension = extensionInstance.Instance;
            var start = DateTime.Now;
            string reportName;
            string modelId;
            int? modelVersion;
            bool isEmptyReport = false;

            // The report definition is downloaded by id together with its name, model id and model
            // version, then read as text to prepare the page document.
            using (var gcReportStream = ReportProvider.Download(Task.ReportId, out reportName, out modelId, out modelVersion).Copy())
            {
                using (var reportReader = new StreamReader(gcReportStream))
                {
                    // An evaluation banner is drawn for any license status other than Activated;
                    // the user and data contexts come from the task.
                    var parameters = new PreparePageDocumentParams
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
                    CommandProcessingObserver commandObserver;
                    using (var report = Utils.PreparePageDocument(parameters, out commandObserver))
                    using (report.PageReport)
                    {
                        var taskParameters = Task.Parameters;
                        // Each report parameter takes the domain of its matching task parameter,
                        // or Undefined when none matches. ToList forces the matching while the
                        // original list is still intact, which is required because the list is
                        // cleared below.
                        var reportParameters = report.Parameters
                            .Select(p => new { p, taskParameter = taskParameters.Find(x => x.Match(p)) })
                            .Select(a => a.p.Convert(a.taskParameter != null ? a.taskParameter.Domain : ReportParameterDomain.Undefined))
                            .ToList();
                        taskParameters.Clear();
                        taskParameters.AddRange(reportParameters);

                        // Extension defaults, which depend on whether IsFplReport is true,
                        // overlaid with the task's own extension settings.
                        var reportSettings = ResolveSettings(report, extensionInstance);
                        var renderTask = WorkDefinition.TaskDefinition as RenderReportTask;
                        if( renderTask != null && renderTask.FromSchedule )
                        {
                            var result = false;
                            // A missing or unparsable app setting leaves result false, so
                            // scheduled tasks get "False" unless validation skipping is explicitly
                            // enabled.
                            bool.TryParse( ConfigurationManager.AppSettings[ "SkipParametersValidationInScheduleTasks" ], out result );
                            reportSettings[ SettingsSkipValidation ] = result.ToString();
                        }

                        string cacheId = null;
                        var needExportSupport = reportSettings.Get(SettingsNeedExportSupport, false);
                        if (needExportSupport)
                        {
                            // The new GUID serves as both document ids, as the snapshot cache key
                            // after rendering, and as the returned SnapshotId; it stays null when
                            // export support is off.
                            cacheId = Guid.NewGuid().ToString();
                            reportSettings[SettingsMetaDocumentId] = reportSettings[SettingsDocumentId] = cacheId;
                        }
                        if (reportSettings.Get(SettingsStreamingEnabled, false))
                        {
                            // The PagingStreamProvider wrapper ties output to the chunk tracker
                            // and task id; it is stopped on cancellation and completed in the
                            // finally below.
                            provider = new PagingStreamProvider(provider, ChunkTracker, WorkDefinition.TaskId);
                        }

                        var isTocStreamEnabled = reportSettings.Get(SettingsTocStream, false);
                        if (isTocStreamEnabled)
                        {
                            // With salt abc this gives "toc.json?Salt=abc&Name=toc.json", which is
                            // handed to the extension as the TOC stream URL.
                            reportSettings[SettingsMetaTocUrl] = string.Format(DefaultUrlTemplate, TocStreamName, CacheSalt, TocStreamName);
                        }
                        // previewPages stays 0 unless rendering is cancelled; currentPage tracks
                        // the page event.
                        int previewPages = 0;
                        int currentPage = 0;
                        try
                        {
                            try
                            {
                                var cancellationToken = GetCancellationToken();
                                // On cancellation a paging provider is stopped; for a plain
                                // provider the callback does nothing.
                                cancellationToken.Register(() => (provider as PagingStreamProvider).IfNotNull(p => p.Stop()));
                                var ext = extension as IRenderingExtensionInternal;
                                if (ext != null)
                                {
                                    // The handler is attached only when the extension raises page
                                    // events, so the preview limit applies only to such
                                    // extensions. Once a page past PreviewPages is reported,
                                    // Cancel is called, and if the token is then signalled the
                                    // check throws to end rendering; with PreviewPages 3, page 4
                                    // triggers this.
                                    ext.PageReady += (sender, args) =>
                                    {
                                        currentPage = args.CurrentPage;
                                        if (renderTask != null && renderTask.PreviewPages > 0 && args.CurrentPage > renderTask.PreviewPages)
                                        {
                                            Cancel();
                                        }

                                        if (cancellationToken.IsCancellationRequested)
                                        {
                                            cancellationToken.ThrowIfCancellationRequested();
                                        }
                                    };
                                }
                            
                                report.Render(extension, provider, reportSettings);

                                if (renderTask != null && renderTask.FromSchedule)
                                {
                                    // Emptiness is recorded only for scheduled tasks, which are
                                    // the ones the empty-report setting in ExecuteImpl affects.
                                    isEmptyReport = report.IsEmpty;
                                }                                
                            }
                            catch (OperationCanceledException)
                            {
                                // A cancellation, whether from the preview limit or elsewhere, is
                                // absorbed, and the last page seen becomes previewPages, so
                                // PreviewPages 3 reports 4. With ProhibitFinalData set, the thread
                                // is aborted instead and no partial result is returned.
                                var prohibitFinalData = reportSettings.Get(SettingsProhibitFinalData, false);
                                previewPages = currentPage;
                                if (prohibitFinalData)
                                {
#pragma warning disable 612, 618
                                    Thread.CurrentThread.Abort();
#pragma warning restore 612, 618
                                }
                            }

                            // The output size is the primary stream length plus the lengths of all
                            // secondary streams, measured after rendering completes or stops.
                            var streamLength = provider.GetPrimaryStream().IfNotNull(x => x.OpenStream().IfNotNull(y => y.Length)) +
                                               provider.GetSecondaryStreams().Sum(secondaryStream => secondaryStream.OpenStream().IfNotNull(x => x.Length));
                            if (isTocStreamEnabled)
                            {
                                // The TOC is built from metadata the extension gathered while
                                // rendering, so this step must follow Render.
                                var extractMetadata = Utils.ExtractMetadata(extension);
                                TocSerializer.CreateJsonStream(provider, extractMetadata);
                            }

                            if (needExportSupport)
                            {
                                // Stores the rendered document in the cache under cacheId with the
                                // executor's policy.
                                Utils.CacheReportSnapshot(Cache, Policy, report, cacheId);
                            }

                            // Only a render that finished, or was cancelled without an abort,
                            // reaches the audit; an exception from rendering skips it.
                            Audit(requestId, report, commandObserver);
                            // The returned name comes from the rendered report definition, not
                            // from the name given at download.
                            return new RenderingInfo(report.PageReport.Report.Name, start,
                                                     new List<IReportParameter>(report.Parameters.Cast<Parameter>().Select(p => new ReportParameter(p, report.PageReport))),
                                                     cacheId, isEmptyReport, streamLength, previewPages);
                        }
                        finally
                        {
                            (provider as PagingStreamProvider).IfNotNull(p => p.Complete());
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Records a render action with the report definition, its parameters, the task, the
        /// command observer and the host name; the record is built inside a lambda, so its creation
        /// is left to the base Audit call.
        /// </summary>
        private void Audit(string requestId, PageDocument report, CommandProcessingObserver commandObserver)
        {
            var auditParams = new AuditHelper.CreateAuditContextParameters
                {
                    ActionType = AuditActionType.Render,
                    ReportDef = report.PageReport,
                    ReportParameters = report.Parameters,
                    Task = Task,
                    CommandObserver = commandObserver,
                    AuthToken = AuthToken,
                    AgentHost = StateProvider.GetHostName()
                };
            Audit( () => new AuditRecord { Id = requestId, OperationContext = AuditHelper.CreateReportTaskAuditContext( auditParams ) } );
        }

        #region Private Properties
        private ChunkTrackerFacade ChunkTracker
        {
            // Null when the executor has no site; otherwise the chunk tracker service taken from
            // the site.
            get { return Site.IfNotNull(s => s.Get<ChunkTrackerFacade>()); }
        }
        #endregion

        private NameValueCollection ResolveSettings(PageDocument report, IReportExtension<IRenderingExtension> extension)
        {
            var renderTask = Task;
            return ApplyExtraSettings(SettingsProvider.GetDefaultSettings(extension, report.PageReport.IsFplReport()), renderTask.ExtensionSettings);
        }

        /// <summary>
        /// Registers this executor as a sponsor of the chunk tracker as well as of the base
        /// services; the unregister override mirrors this.
        /// </summary>
        protected override void RegisterServicesSponsor()
        {
            base.RegisterServicesSponsor();
            ChunkTracker.RegisterSponsor(this);
        }

        protected override void UnregisterServicesSponsor()
        {
            base.UnregisterServicesSponsor();
            ChunkTracker.UnregisterSponsor(this);
        }

        /// <summary>
        /// Task settings overwrite the defaults key by key, so a later duplicate key wins. The same
        /// collection is changed and returned, and null extras leave the defaults as they are.
        /// </summary>
        private static NameValueCollection ApplyExtraSettings(NameValueCollection settings,
                                          IEnumerable<KeyValuePair<string,string>> extraSettings)
        {
            if (extraSettings != null)
            {
                foreach (var extraSetting in extraSettings)
                {
                    settings[extraSetting.Key] = extraSetting.Value;
                }
            }
            return settings;
        }
    }
}
