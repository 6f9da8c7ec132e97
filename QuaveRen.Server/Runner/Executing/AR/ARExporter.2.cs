/*
 * Exports a section document held in the cache under the task's document id. The stored stream is
 * loaded into a SectionDocument, and the rdf path saves it back through a ResourceStreamProvider.
 * Every other format passes it to ARDocumentRenderer.ExportDocument. An audit record is logged
 * once the export succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen.Document;
using TeslaDb.Common;
using Page = GrapeCity.QuaveRen.Document.Section.Page;

namespace QuaveRen.Server.Runner.Executing.AR
{
    sealed class ARExporter : Exporter
    {
        /// <summary>
        /// The cache must be reachable and must still hold both the entry and its stream. Otherwise
        /// an InvalidOperationException or a DocumentNotInCache ArsException is thrown.
        /// </summary>
        protected override IEnumerable<ResourceInfo> DoExport(ICacheStreamProvider provider, string extension,
            string documentId, string[] interactiveActionsHistory, IDictionary<string, string> extensionSettings, string requestId)
        {
            DiagContext.Runner.TraceInformation("Export to " + extension + " is executing for AR document ID " + documentId);
            if (Cache == null)
            {
                throw new InvalidOperationException("The cache is not reachable.");
            }

            ICacheValue cacheItem = Cache.Get(documentId);
            if (cacheItem == null)
            {
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
            }

            Stream documentStream = cacheItem.Value;
            if (documentStream == null)
            {
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");
            }


            var document = new SectionDocument();
            // The cached stream is disposed right after loading; from here on only the in-memory
            // document is used.
            using (documentStream)
            {
                document.Load(documentStream);
            }
            var resources = new List<ResourceInfo>();
            IDictionary<string,string> settings = Task.ExtensionSettings ?? new Dictionary<string, string>();
            // The native save happens for rdf targets, and also for other targets when
            // NeedExportSupport is set. In the second case the saved stream is written but not
            // added to the returned resources.
            if (ARDocumentRenderer.IsDocumentFormat(Task.Extension) || settings.GetSettingsBoolValue("NeedExportSupport"))
            {
                string cacheSalt = CacheSalt;

                string relativePathPattern = string.Format(Task.UrlTemplate, "{0}", cacheSalt, "{1}");
                var streamProvider = new ResourceStreamProvider(cacheSalt, Task.Name, relativePathPattern, provider);

                if (ARDocumentRenderer.IsDocumentFormat(Task.Extension))
                {
                    foreach (Page page in document.Pages)
                    {
                        // Page images are converted to PNG only for the rdf target, before the
                        // document is saved.
                        Page.ConvertImageToPng(page);
                    }
                }
                // Under the UnitTest setting the id is replaced with the Guid.Empty text. That
                // value then appears in the settings, the embedded comment and the completion
                // trace.
                settings["DocumentId"] = documentId = settings.GetSettingsBoolValue("UnitTest") ? Guid.Empty.ToString() : documentId;
                ARDocumentRenderer.SaveDocument(document, streamProvider);
                // Runs after SaveDocument, so the saved rdf does not carry the id comment, while
                // the export below, rendered from the same in-memory document, does.
                ARDocumentRenderer.EmbedDocumentId(document, documentId);
                if (ARDocumentRenderer.IsDocumentFormat(Task.Extension))
                {
                    resources.AddRange(streamProvider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)));
                }
            }
            if (!ARDocumentRenderer.IsDocumentFormat(Task.Extension))
            {
                var exporter = new ARDocumentRenderer();
                resources.AddRange(exporter.ExportDocument(document, provider, CacheSalt, Task.Name, Task.UrlTemplate, Task.Extension, extensionSettings));
            }
            DiagContext.Runner.TraceInformation("Export to " + extension + " is executed for AR document ID " + documentId);
            // requestId is used as the audit record id. The context records an Export action with
            // the report id, name and rendering format.
            AuditingService.Log(new AuditRecord { Id = requestId, OperationContext = CreateAuditContext() });

            return resources;
        }

        private AuditOperationContext CreateAuditContext()
        {
            var context = new UserOperationContext
            {
                ActionType = AuditActionType.Export,
                ResourceInfo = new ReportResourceInfo { ResourceId = Task.ReportId, ResourceName = Task.Name },
                OperationInfo = new RenderingOperationInfo { RenderingFormat = Task.Extension }
            };
            return context;
        }
    }
}
