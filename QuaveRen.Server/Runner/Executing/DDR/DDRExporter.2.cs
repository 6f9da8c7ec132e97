/*
 * Exports a cached DDR page document to a named rendering format and returns the resources the
 * export wrote. The overridden entry point turns the raw click history and URL template into an
 * interactivity state and a resource stream provider. The private overload does the work: it
 * leases a rendering extension, loads the cached snapshot, merges default and caller settings, and
 * may wrap output in a paging provider for streaming. It then renders, writes an optional TOC
 * stream and logs an audit record. The leased extension is released and any paging provider
 * completed in a finally block, on success, failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.TeslaNb;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Extensibility.Rendering.Processing;
using GrapeCity.QuaveRen.Interfaces.PageReport;
using GrapeCity.QuaveRen.Rdf;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class DDRExporter : Exporter
    {
        /// <summary>
        /// Composite format for the TOC URL: {0} is the stream name, {1} the cache salt and {2} the
        /// name again, so with salt abc it yields toc.json?Salt=abc&amp;Name=toc.json.
        /// </summary>
        private const string DefaultUrlTemplate = "{0}?Salt={1}&Name={2}";

        private const string TocStreamName = "toc.json";
        private const string SettingsTocStream = "TocStream";
        private const string SettingsStreamingEnabled = "StreamingEnabled";
        private const string SettingsMetaTocUrl = "metatocUrl";

        /// <summary>
        /// One provider per exporter instance; each extension fetched from it in DoExport is handed
        /// back to it in the finally block.
        /// </summary>
        private readonly DdrExtensionProvider _extensionProvider = new DdrExtensionProvider();

        private IRenderingSettingsProvider<IRenderingExtension> _settingsProvider;
        public IRenderingSettingsProvider<IRenderingExtension> SettingsProvider
        {
            // Created lazily on first read when nothing was assigned, so a value set before the
            // first export replaces the default RenderingSettingsProvider.
            get { return _settingsProvider ?? (_settingsProvider = new RenderingSettingsProvider()); }
            set { _settingsProvider = value; }
        }

        protected override IEnumerable<ResourceInfo> DoExport(ICacheStreamProvider provider, string extension,
            string documentId, string[] interactiveActionsHistory,
            IDictionary<string, string> extensionSettings, string requestId)
        {
            // Each history entry is cast to ActionKey in order; a null history becomes an empty
            // array, not null.
            var interactivityState = new InteractiveActions
            {
                ClickHistory =
                    interactiveActionsHistory != null
                        ? (from a in interactiveActionsHistory select (ActionKey) a).ToArray()
                        : new ActionKey[0]
            };
            // Task.UrlTemplate is formatted with the literal texts {0} and {1} in its first and
            // third slots, so only the cache salt is filled in here and two placeholders remain in
            // the template passed to ResourceStreamProvider.
            var streamProvider = new ResourceStreamProvider(CacheSalt, Task.Name,
                string.Format(Task.UrlTemplate, "{0}", CacheSalt, "{1}"), provider);
            // Resources are read from the provider only after rendering returns, and ToList builds
            // the result once.
            DoExport(streamProvider, extension, documentId, interactivityState, extensionSettings, requestId);
            return
                streamProvider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId))
                    .ToList();
        }

        /// <summary>
        /// Throws ArsException when the document ID has no cache entry or the entry holds no
        /// stream; an OperationCanceledException from rendering propagates and skips the TOC, audit
        /// and completion trace.
        /// </summary>
        private void DoExport(StreamProvider streamProvider, string extension, string documentId,
            InteractiveActions interactivityState, IDictionary<string, string> extensionSettings, string requestId)
        {
            var extension2 = _extensionProvider.FetchExtension(extension);
            var extensionInstance = extension2.Instance;
            // Guards direct callers; the overridden entry point already supplies an empty array.
            if (interactivityState.ClickHistory == null)
            {
                interactivityState.ClickHistory = new ActionKey[0];
            }
            try
            {
                // Joined once and reused in both the start and completion trace messages.
                var clickHistoryString = string.Join(", ",
                    interactivityState.ClickHistory
                        .Select(x => x.ToString()).ToArray());
                var diagMessage = new StringBuilder();
                diagMessage.Append("Export to '");
                diagMessage.Append(extension);
                diagMessage.Append("' is executing for DDR document ID '");
                diagMessage.Append(documentId);
                diagMessage.Append("' and interactivity state ");
                diagMessage.Append(clickHistoryString);
                DiagContext.Runner.TraceInformation(diagMessage.ToString());
                var cacheItem = Cache.Get(documentId);
                if (cacheItem == null)
                    throw new ArsException("DocumentNotInCache",
                        "The document is not present in the cache. Please refresh the report.");
                // A cache entry whose value is null is treated the same as a missing entry.
                var documentStream = cacheItem.Value;
                if (documentStream == null)
                    throw new ArsException("DocumentNotInCache",
                        "The document is not present in the cache. Please refresh the report.");
                // The stream taken from the cache item is disposed at the end of this block, after
                // the document loaded from it.
                using (var documentStreamDisposable = documentStream)
                using (var document = PageDocument.LoadSnapshot(documentStreamDisposable, null))
                {
                    using (var report = document.PageReport)
                    {
                        // The report's existing locator is kept as the inner locator and combined
                        // with this task's AuthToken.
                        document.PageReport.ResourceLocator =
                            new StorageResourceLocator(document.PageReport.ResourceLocator, AuthToken);
                        // Defaults depend on the extension and on whether the report is an FPL
                        // report; the loop below overwrites them key by key, so a caller value
                        // wins over a default.
                        var renderSettings =
                            new NameValueCollection
                            {
                                SettingsProvider.GetDefaultSettings(extension2, Utils.IsFplReport(document.PageReport))
                            };
                        foreach (var extensionSetting in extensionSettings ?? new Dictionary<string, string>())
                        {
                            renderSettings[extensionSetting.Key] = extensionSetting.Value;
                        }
                        // Set after the caller overlay, so both keys equal documentId even if
                        // extensionSettings supplied them.
                        renderSettings["MetaDocumentId"] = renderSettings["DocumentId"] = documentId;
                        // StreamingEnabled counts as false when absent; when true the current
                        // provider is wrapped, not replaced, by a PagingStreamProvider tied to the
                        // chunk tracker and task ID.
                        var streamingEnabled = renderSettings.Get(SettingsStreamingEnabled, false);
                        if (streamingEnabled)
                            streamProvider = new PagingStreamProvider(streamProvider, ChunkTracker, WorkDefinition.TaskId);
                        // With TocStream on, the renderer is given the URL of the toc.json stream
                        // that is written after rendering.
                        var tocEnabled = renderSettings.Get(SettingsTocStream, false);
                        if (tocEnabled)
                            renderSettings[SettingsMetaTocUrl] = string.Format(DefaultUrlTemplate, TocStreamName,
                                CacheSalt,
                                TocStreamName);
                        try
                        {
                            RenderingPageEventHandler renderingPageEventHandler = null;
                            // On cancellation the paging provider is stopped if streaming wrapped
                            // it; otherwise the callback does nothing.
                            GetCancellationToken()
                                .Register(() => { (streamProvider as PagingStreamProvider).IfNotNull(p => p.Stop()); });

                            // Extensions not implementing IRenderingExtensionInternal get no
                            // per-page cancellation check here.
                            var processingExtension = extensionInstance as IRenderingExtensionInternal;
                            if (processingExtension != null)
                            {
                                var token = GetCancellationToken();
                                // Throwing from PageReady is what interrupts the renderer between
                                // pages. The resulting OperationCanceledException is passed on
                                // below, so a cancelled export skips the TOC and audit
                                // steps.
                                processingExtension.PageReady += renderingPageEventHandler ?? (renderingPageEventHandler =
                                                                     (sender, args) =>
                                                                     {
                                                                         if (token.IsCancellationRequested)
                                                                         {
                                                                             token.ThrowIfCancellationRequested();
                                                                         }
                                                                     });
                            }
                            // Click history is applied before Render so the output reflects the
                            // interactive state.
                            document.ApplyInteractivity(interactivityState);
                            document.Render(extensionInstance, streamProvider, renderSettings);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }


                        // Written after Render from metadata extracted from the same extension
                        // instance, into the same stream provider, paging or not.
                        if (tocEnabled)
                            TocSerializer.CreateJsonStream(streamProvider, Utils.ExtractMetadata(extensionInstance));
                        // Logged only when rendering and the TOC step finish without an exception,
                        // keyed by the request ID.
                        AuditingService.Log(new AuditRecord
                        {
                            Id = requestId,
                            OperationContext = CreateAuditContext(document.PageReport.Report.Name, extension)
                        });
                    }
                }
                diagMessage.Clear();
                diagMessage.Append("Export to '");
                diagMessage.Append(extension);
                diagMessage.Append("' is executed for DDR document ID '");
                diagMessage.Append(documentId);
                diagMessage.Append("' and interactivity state ");
                diagMessage.Append(clickHistoryString);
                DiagContext.Runner.TraceInformation(diagMessage.ToString());
            }
            finally
            {
                // The extension is released before the paging provider is completed.
                _extensionProvider.ReleaseExtension(extension2);
                (streamProvider as PagingStreamProvider).IfNotNull(p => p.Complete());
            }
        }

        /// <summary>
        /// Null when Site is null; otherwise the ChunkTrackerFacade service resolved from the site.
        /// </summary>
        private ChunkTrackerFacade ChunkTracker
        {
            get { return Site.IfNotNull(s => s.Get<ChunkTrackerFacade>()); }
        }

        /// <summary>
        /// Registers this exporter with the chunk tracker after the base registration; the
        /// unregister override keeps the same order.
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
        /// Looks up the model of Task.ReportId through storage; a null model version is recorded as
        /// "1", otherwise as its invariant-culture text.
        /// </summary>
        private AuditOperationContext CreateAuditContext(string reportName, string format)
        {
            var parentModelInfo = Storage.GetReportModel(AuthToken, Task.ReportId);
            return new UserOperationContext
            {
                ActionType = AuditActionType.ReportRendering,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = Task.ReportId,
                    ResourceName = reportName,
                    RelatedModel = new ModelResourceInfo
                    {
                        ModelVersion = parentModelInfo.Version?.ToString(CultureInfo.InvariantCulture) ?? "1",
                        ResourceId = parentModelInfo.Id,
                        ResourceName = parentModelInfo.Name,
                    },
                },
                OperationInfo = new RenderingOperationInfo { RenderingFormat = format },
            };
        }
    }
}
