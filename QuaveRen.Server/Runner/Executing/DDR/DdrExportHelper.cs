using System;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Export.Document;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Rendering.IO;
using System.Collections.Specialized;
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Provides conversion of an QuaveRen Page Report to other formats.
    /// </summary>
    internal static class DdrExportHelper
    {
        /// <summary>
        /// Creates a <see cref="Document"/> from the <paramref name="report"/>.
        /// </summary>
        /// <param name="report">The source of data.</param>
        /// <returns>The newly created <see cref="Document"/> object.</returns>
        public static Document CreateDocument(PageReport report)
        {
            // A null report gives an empty document, which is meant to be filled later by
            // LoadDocument.
            return report == null
                ? new Document()
                : new Document(new ReportDefinitionProvider(report));
        }

        /// <summary>
        /// The cacheId is not checked here; a null or missing entry, or one with no stream, raises
        /// DocumentNotInCache.
        /// </summary>
        public static void LoadDocument(Document document, ILocalCache cache, string cacheId)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            if (cache == null)
                throw new ArgumentNullException(nameof(cache));

            var cachedDocument = cache.Get(cacheId);
            if (cachedDocument == null || cachedDocument.Value == null)
                throw new ArsException(
                    "DocumentNotInCache",
                    "The document is not present in the cache. Please refresh the report.");

            using (Stream stream = cachedDocument.Value)
            {
                document.Load(stream);
            }
        }

        public static void RenderTocStream(
            Document document,
            HtmlRenderingExtension renderer,
            StreamProvider provider,
            NameValueCollection settings)
        {
            // Renderers without the internal interface expose no layout tree, so the table of
            // contents is skipped for them.
            var internalRenderer = renderer as GrapeCity.QuaveRen.Extensibility.Rendering.IRenderingExtensionInternal;
            if (internalRenderer == null)
                return;
            bool result;
            // only serialize toc if requested from the browser
            if (!bool.TryParse(settings.Get("TocStream"), out result) || !result)
                return;
            // The settings are copied so that ObtainLayoutOnly never reaches the caller's
            // collection; the render output goes to a throwaway memory provider, and only the
            // layout tree is used.
            var internalSettings = new NameValueCollection(settings);
            internalSettings["ObtainLayoutOnly"] = true.ToString();
            renderer.Render(document.Report, new MemoryStreamProvider(), internalSettings);
            var tocRes = TocSerializer.CreateJsonStream(provider, internalRenderer.LayoutTree);
            // no resource, tree is empty
            if (tocRes == null)
                return;
            // The TOC URL is written back into the caller's settings, which the later real render
            // can read.
            settings.Set("metatocUrl", tocRes.Uri.ToString());
        }

        /// <summary>
        /// Provides an access to a <see cref="PageReport"/> as an <see cref="IServiceProvider"/> instance.
        /// </summary>
        private class ReportDefinitionProvider : IServiceProvider
        {
            private readonly PageReport _definition;

            /// <summary>
            /// Initializes a new instance of the <see cref="ReportDefinitionProvider"/> class.
            /// </summary>
            public ReportDefinitionProvider(PageReport definition)
            {
                if (definition == null)
                    throw new ArgumentNullException(nameof(definition));
                _definition = definition;
            }

            /// <summary>
            /// Returns the stored <see cref="PageReport"/> object.
            /// </summary>
            /// <param name="serviceType">Must be the same as the stored object type.</param>
            /// <returns>The stored <see cref="PageReport"/> object if <paramref name="serviceType"/>
            /// is the same as the stored object type.</returns>
            public object GetService(Type serviceType)
            {
                // Any other requested service type yields null, which follows the IServiceProvider
                // convention for unsupported services.
                return typeof(PageReport) == serviceType
                    ? _definition
                    : null;
            }
        }
    }
}
