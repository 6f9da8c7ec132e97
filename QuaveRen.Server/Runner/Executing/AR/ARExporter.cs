/*
 * Exports a section document that an earlier run left in the cache. The document is read from the
 * cache by its id and loaded. When the task's format is a document format, or the
 * NeedExportSupport setting is on, the document is saved through a ResourceStreamProvider. Only
 * document formats return those saved resources. Every other format is exported by a new
 * ARDocumentRenderer, which produces the result. An audit record is written after a successful
 * export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal sealed class ARExporter : Exporter
    {
        protected override IEnumerable<ResourceInfo> DoExport(
            ICacheStreamProvider provider,
            string extension,
            string documentId,
            string[] interactiveActionsHistory,
            IDictionary<string, string> extensionSettings,
            string requestId)
        {
            DiagContext.Runner.TraceInformation($"Export to {extension} is executing for AR document ID {documentId}");

            // Cache is inherited from Exporter; when it is null the export stops before any
            // lookup.
            if (Cache == null)
                throw new InvalidOperationException("The cache is not reachable.");

            // A missing entry and an entry whose stream is null both raise the same
            // DocumentNotInCache error, so the client gets one message asking it to refresh.
            var value = Cache.Get(documentId);
            if (value == null)
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");

            var cacheStream = value.Value;
            if (cacheStream == null)
                throw new ArsException("DocumentNotInCache", "The document is not present in the cache. Please refresh the report.");

            var document = new SectionDocument();
            // The using block disposes the cache stream as soon as Load returns; the stream is not
            // used after that.
            using (cacheStream)
            {
                DiagContext.Runner.TraceInformation($"document load from cache. document ID = {documentId}");
                document.Load(cacheStream);
            }

            var resourceInfos = new List<ResourceInfo>();
            // Missing settings become an empty dictionary, so the boolean lookups and the
            // DocumentId write below have a dictionary to work on.
            var extensionSettingsDictionary = Task.ExtensionSettings ?? new Dictionary<string, string>();
            var formatIsDocument = ARDocumentRenderer.IsDocumentFormat(Task.Extension);
            var needExportSupport = extensionSettingsDictionary.GetSettingsBoolValue("NeedExportSupport");

            // For a non-document format with NeedExportSupport set, the document is still saved to
            // resources here, but those resources are not added to the result; the export further
            // down supplies it.
            if (formatIsDocument || needExportSupport)
            {
                var salt = CacheSalt;
                // The literal "{0}" and "{1}" arguments put the placeholders back into the string
                // while the salt fills slot 1; template "/r/{0}/{1}/{2}" with salt "abc" becomes
                // "/r/{0}/abc/{1}", leaving two slots for the resource provider.
                var urlFormat = string.Format(Task.UrlTemplate, "{0}", salt, "{1}");

                var resourceStreamProvider = new ResourceStreamProvider(salt, Task.Name, urlFormat, provider);

                if (formatIsDocument)
                {
                    foreach (Page page in document.Pages)
                    {
                        Page.ConvertImageToPng(page);
                    }
                }

                // The chained assignment writes the id into the settings and into documentId
                // together; with the UnitTest setting on, both get Guid.Empty's string, which the
                // final trace also logs.
                documentId = extensionSettingsDictionary["DocumentId"] = extensionSettingsDictionary.GetSettingsBoolValue("UnitTest") ? Guid.Empty.ToString() : documentId;
                ARDocumentRenderer.SaveDocument(document, resourceStreamProvider);
                ARDocumentRenderer.EmbedDocumentId(document, documentId);

                // Each saved resource becomes a ResourceInfo carrying its name, MIME type, URI
                // string and cache id.
                if (formatIsDocument)
                    resourceInfos.AddRange(resourceStreamProvider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)));
            }

            if (!formatIsDocument)
            {
                var renderer = new ARDocumentRenderer();
                // This call receives the method's extensionSettings argument as passed in, not the
                // defaulted dictionary built above.
                resourceInfos.AddRange(renderer.ExportDocument(document, provider, CacheSalt, Task.Name, Task.UrlTemplate, Task.Extension, extensionSettings));
            }

            DiagContext.Runner.TraceInformation($"Export to {extension} is executed for AR document ID {documentId}");

            // The record is keyed by requestId and is written only when everything above
            // succeeded; any exception skips it.
            AuditingService.Log(new AuditRecord
            {
                Id = requestId,
                OperationContext = CreateAuditContext()
            });

            return resourceInfos;
        }

        private AuditOperationContext CreateAuditContext()
        {
            return new UserOperationContext
            {
                ActionType = AuditActionType.RenderReport,
                ResourceInfo = new ReportResourceInfo
                {
                    ResourceId = Task.ReportId,
                    ResourceName = Task.Name
                },
                OperationInfo = new RenderingOperationInfo
                {
                    RenderingFormat = Task.Extension
                }
            };
        }
    }
}
