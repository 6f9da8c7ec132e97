/*
 * Renders a cached DDR document snapshot into a requested export format and reports the resources
 * it produced. The public DoExport turns the click history into InteractiveActions and builds a
 * ResourceStreamProvider bound to the cache salt and task name. It then hands off to the private
 * DoExport, which fetches a renderer from DdrExtensionProvider and loads the snapshot from Cache.
 * The private DoExport merges default and caller settings, renders, optionally writes a toc.json
 * stream and writes an audit record. Cancellation works through the page-ready event and an
 * optional PagingStreamProvider, and ChunkTracker serves both paging and sponsor registration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.TeslaNb;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class DDRExporter : Exporter
    {
        private const string DefaultUrlTemplate = "{0}?Salt={1}&Name={2}";
        private const string TocStreamName = "toc.json";
        private const string SettingsTocStream = "TocStream";
        private const string SettingsStreamingEnabled = "StreamingEnabled";
        private const string SettingsMetaTocUrl = "metatocUrl";
        /// <summary>
        /// One provider per exporter; each export fetches an extension from it and releases it in
        /// the finally block of the private DoExport.
        /// </summary>
        private readonly DdrExtensionProvider _extensionProvider = new DdrExtensionProvider();
        private IRenderingSettingsProvider<IRenderingExtension> _settingsProvider;

        public IRenderingSettingsProvider<IRenderingExtension> SettingsProvider
        {
            get
            {
                // Created lazily on first read unless a provider was assigned, so the default
                // RenderingSettingsProvider is used only when nothing was set.
                return _settingsProvider ?? (_settingsProvider = new RenderingSettingsProvider());
            }
            set => _settingsProvider = value;
        }

        protected override IEnumerable<ResourceInfo> DoExport(ICacheStreamProvider provider, string extension,
            string documentId, string[] interactiveActionsHistory,
            IDictionary<string, string> extensionSettings, string requestId)
        {
            // A null history becomes an empty array; each entry string goes through the explicit
            // conversion to ActionKey, keeping its order.
            var state = new InteractiveActions
            {
                ClickHistory = interactiveActionsHistory != null ? interactiveActionsHistory
                .Select(a => (ActionKey)a)
                .ToArray() : new ActionKey[] { }
            };

            // Only the salt is filled in now, and "{0}" and "{1}" are passed back in as literals
            // so the result is still a template. With a UrlTemplate of "{0}?Salt={1}&Name={2}" and
            // salt S this yields "{0}?Salt=S&Name={1}".
            var streamProvider = new ResourceStreamProvider(CacheSalt, Task.Name, string.Format(Task.UrlTemplate, "{0}", CacheSalt, "{1}"), provider);

            DoExport(streamProvider, extension, documentId, state, extensionSettings, requestId);
            // Resources are read from this method's provider after rendering has finished, and
            // ToList materialises them into a list.
            return streamProvider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)).ToList();
        }

        private void DoExport(StreamProvider streamProvider, string extension, string documentId,
            InteractiveActions interactivityState, IDictionary<string, string> extensionSettings, string requestId)
        {
            var extensionRef = _extensionProvider.FetchExtension(extension);
            var renderer = extensionRef.Instance;

            // Covers callers that pass a state with no history, so the Join below never sees null.
            if (interactivityState.ClickHistory == null)
            {
                interactivityState.ClickHistory = new ActionKey[] { };
            }

            try
            {
                var actionsString = string.Join(", ", interactivityState.ClickHistory.Select(x => x.ToString()).ToArray());
                var message = new StringBuilder();
                message.Append("Export to '").Append(extension).Append("' is executing for DDR document ID '").Append(documentId)
                    .Append("' and interactivity state ").Append(actionsString);
                DiagContext.Runner.TraceInformation(message.ToString());
                // A missing cache entry and an entry with no stream both end in the same
                // DocumentNotInCache error, asking the client to refresh the report.
                ICacheValue snapshot = Cache.Get(documentId);
                if (snapshot == null)
                {
                    throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
                }
                Stream snapshotStream = snapshot.Value;
                if (snapshotStream == null)
                {
                    throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
                }

                DiagContext.Runner.TraceInformation("Snapshot load from cache. document ID = " + documentId);
                // The stacked using blocks dispose the page report, the page document and then the
                // snapshot stream, even when rendering throws.
                using (Stream ss = snapshotStream)
                using (var pageDocument = PageDocument.LoadSnapshot(ss, null))
                using (pageDocument.PageReport)
                {
                    // Wraps the existing locator so resources the report pulls in are resolved
                    // through storage with this exporter's AuthToken.
                    pageDocument.PageReport.ResourceLocator = new StorageResourceLocator(pageDocument.PageReport.ResourceLocator, AuthToken);
                    // Defaults depend on the extension and on whether the report is FPL; the
                    // collection initializer copies them in before caller settings are layered on.
                    var settings = new NameValueCollection { SettingsProvider.GetDefaultSettings(extensionRef, Utils.IsFplReport(pageDocument.PageReport)) };
                    // Caller settings replace defaults key by key; a null dictionary leaves the
                    // defaults as they are.
                    foreach (var s in extensionSettings ?? new Dictionary<string, string>())
                    {
                        settings[s.Key] = s.Value;
                    }

                    // Set after the caller's values, so both ids always equal documentId,
                    // replacing for example the GUID that the ddf defaults add.
                    settings["MetaDocumentId"] = settings["DocumentId"] = documentId;

                    // When streaming is on, the local provider is replaced by a paging wrapper.
                    // The cancellation callback and the finally block capture this variable, so
                    // they see the wrapper. The public DoExport still reads resources from its own
                    // provider.
                    if (settings.Get(SettingsStreamingEnabled, false))
                    {
                        streamProvider = new PagingStreamProvider(streamProvider, ChunkTracker, WorkDefinition.TaskId);
                    }

                    var createToc = settings.Get(SettingsTocStream, false);
                    if (createToc)
                    {
                        // With salt S this gives "toc.json?Salt=S&Name=toc.json", pointing at a
                        // stream named toc.json.
                        settings[SettingsMetaTocUrl] = string.Format(DefaultUrlTemplate, TocStreamName,
                            CacheSalt, TocStreamName);
                    }

                    try
                    {
                        var token = GetCancellationToken();
                        // On cancellation only a paging provider is stopped; a plain provider is
                        // left running to the end of Render.
                        token.Register(() => (streamProvider as PagingStreamProvider).IfNotNull(p => p.Stop()));
                        // Renderers exposing the internal interface check for cancellation as each
                        // page becomes ready. The throw ends Render and is swallowed by the catch
                        // below, so a cancelled export still writes its TOC and audit record.
                        if (renderer is IRenderingExtensionInternal)
                        {
                            (renderer as IRenderingExtensionInternal).PageReady += (sender, args) =>
                            {
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }
                            };
                        }

                        // Interactivity is applied before Render so the output reflects the
                        // replayed click history.
                        pageDocument.ApplyInteractivity(interactivityState);
                        pageDocument.Render(renderer, streamProvider, settings);
                    }
                    catch (OperationCanceledException)
                    {
                        // cancelled
                    }

                    if (createToc)
                    {
                        TocSerializer.CreateJsonStream(streamProvider, Utils.ExtractMetadata(renderer));
                    }
                    // The audit record is keyed by requestId and built from the report name and
                    // the export format.
                    AuditingService.Log(new AuditRecord
                    {
                        Id = requestId,
                        OperationContext = CreateAuditContext(pageDocument.PageReport.Report.Name, extension)
                    });
                }

                message.Clear();
                message.Append("Export to '").Append(extension).Append("' is executed for DDR document ID '").Append(documentId)
                    .Append("' and interactivity state ").Append(actionsString);
                DiagContext.Runner.TraceInformation(message.ToString());
            }
            finally
            {
                // Runs whether rendering succeeded, failed or was cancelled: the extension goes
                // back to the provider and a paging provider is marked complete.
                _extensionProvider.ReleaseExtension(extensionRef);
                (streamProvider as PagingStreamProvider).IfNotNull(p => p.Complete());
            }
        }

        private ChunkTrackerFacade ChunkTracker
        {
            get
            {
                return Site.IfNotNull(s => s.Get<ChunkTrackerFacade>());
            }
        }

        /// <summary>
        /// Registers this exporter with the chunk tracker as well as the base services; the
        /// unregister override below mirrors both steps.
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

        private AuditOperationContext CreateAuditContext(string reportName, string format)
        {
            // Reads the report's model from storage for the audit entry; a model with no version
            // is reported as version 1, formatted with the invariant culture.
            var reportModel = Storage.GetReportModel(AuthToken, Task.ReportId);
            return new UserOperationContext
            {
                ActionType = AuditActionType.RenderReport,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = Task.ReportId,
                    ResourceName = reportName,
                    RelatedModel = new ModelResourceInfo
                    {
                        ModelVersion = (reportModel.Version ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ResourceId = reportModel.Id,
                        ResourceName = reportModel.Name
                    }
                },
                OperationInfo = new RenderingOperationInfo { RenderingFormat = format }
            };
        }
    }
}
