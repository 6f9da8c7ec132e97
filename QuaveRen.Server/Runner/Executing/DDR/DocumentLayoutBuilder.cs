/*
 * Lays out a cached report document again, applying the task's toggle history, and reports the
 * resources the layout produced. Layout builds a stream provider whose resource URLs carry the
 * cache salt, then DoLayout loads the document from the executor's cache, toggles it and relays it
 * out into that provider. The resource list is read from the provider once DoLayout returns. The
 * task and salt properties must be set before Layout is called.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Remoting;
using GrapeCity.QuaveRen.Export.Document;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DocumentLayoutBuilder : Executor
    {
        public string CacheSalt { get; set; }

        /// <summary>
        /// Supplies the document ID, toggle history, name and URL template that Layout and DoLayout
        /// read; it must be set before Layout runs.
        /// </summary>
        public LayoutDocumentTask Task { get; set; }

        /// <summary>
        /// The expiry is computed on each read, so it is always 15 minutes from the moment it is
        /// asked for.
        /// </summary>
        protected override IExpiration DefaultExpiration => new Expiration(DateTime.Now.AddMinutes(15), null);

        public IEnumerable<ResourceInfo> Layout()
        {
            try
            {
                using (var cacheStreamProvider = StreamProviderFactory.Create())
                {
                    // The format call keeps the template's first and third slots as placeholders
                    // and fills the second with the salt, so a template "/r/{0}/{1}/{2}" with salt
                    // "abc" becomes "/r/{0}/abc/{1}".
                    var streamProvider = new ResourceStreamProvider(CacheSalt, Task.Name, string.Format(Task.UrlTemplate, "{0}", CacheSalt, "{1}"), cacheStreamProvider);
                    DoLayout(streamProvider);
                    var resources = new List<ResourceInfo>();
                    // AddRange enumerates the projection at once, so the resource list is complete
                    // before the cache stream provider is disposed at the end of the using block.
                    resources.AddRange(streamProvider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)));
                    return resources;
                }
            }
            catch (FaultException<ExceptionDetail> ex)
            {
                // Only faults carrying an ExceptionDetail are rewrapped, as
                // CrossAppDomainExceptionDetail; any other exception propagates unchanged.
                throw new FaultException<CrossAppDomainExceptionDetail>(new CrossAppDomainExceptionDetail(ex.Detail));
            }
        }

        private void DoLayout(StreamProvider streamProvider)
        {
            var documentId = Task.DocumentId;
            var history = string.Join(", ", Task.ToggleHistory.Select(x => x.ToString()).ToArray());
            DiagContext.Runner.TraceInformation("Layout is executing for document ID '{0}' and toggle history {1}.", documentId, history);
            // A missing cache is reported as an InvalidOperationException, while a missing entry
            // is reported below as a DocumentNotInCache error.
            if (Cache == null)
                throw new InvalidOperationException("The cache is not reachable.");

            var stream = Cache.Get(documentId);
            if (stream == null || stream.Value == null)
                throw new ArsException(
                    "DocumentNotInCache",
                    "The document is not present in the cache. Please refresh the report.");

            var document = new GrapeCity.QuaveRen.Export.Document.Document();
            using (var documentStream = stream.Value)
            {
                document.Load(documentStream);
            }
            // Toggling comes before Relayout so that the new layout reflects the expanded or
            // collapsed state from the history.
            document.Toggle(Task.ToggleHistory);
            document.Relayout(streamProvider);
            DiagContext.Runner.TraceInformation("Layout is executed for document ID '{0}' and toggle history {1}.", documentId, history);
        }
    }
}
