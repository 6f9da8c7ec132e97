/*
 * Turns a section document into client-facing resources. A cached document is either saved in its
 * native format or handed to an export extension chosen by name from configuration. The extension
 * is fetched from the provider and always released in a finally block. Options, metadata and the
 * TOC stream URL are applied to the extension through reflection, so extension types that lack
 * these members are skipped silently. Resources written through a ResourceStreamProvider are then
 * mapped to ResourceInfo records for the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Render;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Distributing;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Servicing;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Export;
using GrapeCity.QuaveRen.Export.Html;
using GrapeCity.QuaveRen.Export.Html.Section;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using ARDocument = GrapeCity.QuaveRen.Document.SectionDocument;
using Page = GrapeCity.QuaveRen.Document.Section.Page;
using TextAlignment = GrapeCity.QuaveRen.Document.Section.TextAlignment;
using ControlType = GrapeCity.QuaveRen.Document.Section.ControlType;
using System.Reflection;

namespace QuaveRen.Server.Runner.Executing.AR
{
    class ARDocumentRenderer
    {
        /// <summary>
        /// Compared case-insensitively against the requested extension name. The ".rdf" variant
        /// below is the file extension given to the saved stream.
        /// </summary>
        const string RdfExportExtension = "rdf";
        const string RdfFileExtension = ".rdf";
        const string RdfMIMEType = "application/rdf";

        /// <summary>
        /// Shared with _provider, so that extension lookup and per-extension properties such as
        /// UseHtmlOutput or MIMEType read the same configuration.
        /// </summary>
        private readonly ExtensionConfiguration _configuration;
        private readonly ArExtensionProvider _provider;

        public ARDocumentRenderer()
        {
            _configuration = new ExtensionConfiguration();
            _provider = new ArExtensionProvider(_configuration);
        }

        /// <summary>
        /// Case-insensitive: "RDF" and "Rdf" both match. A null extension returns false.
        /// </summary>
        public static bool IsDocumentFormat(string extension)
        {
            return string.Equals(extension, RdfExportExtension, StringComparison.OrdinalIgnoreCase);
        }

        public static string PrimaryMimeType
        {
            get { return RdfMIMEType; }
        }

        /// <summary>
        /// Draws the evaluation text into a strip 0.55 units high along the bottom of every page.
        /// The drawing state (colours, alignment, font) is set again on each page before DrawText.
        /// </summary>
        public static void DrawEvaluationBanner(ARDocument document)
        {
            var textFont = new Font("Arial", 9);
            foreach (Page page in document.Pages)
            {
                // On pages wider than 3.2 the strip is narrowed by 0.6 on each side. For example,
                // a width of 8.5 gives X = 0.6 and Width = 8.5 - 1.2 = 7.3.
                var bounds = new RectangleF(0, page.Height - 0.55f, page.Width, 0.55f);
                if (bounds.Width > 3.2f)
                    bounds.Inflate(-0.6f, 0);
                page.ForeColor = Color.Red;
                page.BackColor = Color.White;
                page.TextAlignment = TextAlignment.Left;
                page.TextAngle = 0;
                page.WordWrap = true;
                page.Font = textFont;
                page.DrawText(Resources.SR.EvaluationBannerText, bounds);
            }
        }

        /// <summary>
        /// Records the id as a comment control with an empty rectangle on the first page. Documents
        /// with no pages are left untouched.
        /// </summary>
        public static void EmbedDocumentId(ARDocument document, string documentId)
        {
            if (document.Pages.Count == 0)
                return;
            var firstPage = document.Pages[0];
            firstPage.ControlInfoBegin(ControlType.Comment, $"##DocumentId:{documentId}", RectangleF.Empty);
            firstPage.ControlInfoEnd();
        }

        /// <summary>
        /// Writes the whole document into the provider's primary stream, using the rdf MIME type
        /// and file extension. The stream is disposed once Save returns.
        /// </summary>
        public static void SaveDocument(SectionDocument document, ResourceStreamProvider provider)
        {
            var streamInfo = provider.CreatePrimaryStream(RdfMIMEType, RdfFileExtension);
            using (var stream = streamInfo.OpenStream())
            {
                document.Save(stream);
            }
        }

        /// <summary>
        /// Re-inserts the cached bytes of the provider's first resource under documentId, using the
        /// policy's cache expiration. It does nothing when there is no cache, no id or no resource.
        /// A resource whose entry is absent from the cache raises an InformationException instead.
        /// </summary>
        public static void CacheSectionReport(ILocalCache cache, ITaskPolicy policy, string documentId, ResourceStreamProvider provider)
        {
            if (cache == null || String.IsNullOrEmpty(documentId))
            {
                return;
            }

            var resource = provider.Resources.FirstOrDefault();
            if (resource == null)
            {
                return;
            }
            var cacheItem = cache.Get(resource.CacheId);
            if (cacheItem == null)
            {
                throw new InformationException("The document is not present in the cache. Please update maximum cache age for the report.");
            }

            cache.Insert(documentId, CacheItemPriority.Normal, policy.CachePolicy.Expiration, cacheItem);
        }

        /// <summary>
        /// An empty name falls back to cacheSalt. Extensions configured with UseHtmlOutput export
        /// through OutputHtmlResource, and its resources come first in the result, followed by any
        /// the stream provider wrote (such as the TOC JSON). Every other extension renders into a
        /// single primary stream.
        /// </summary>
        public IEnumerable<ResourceInfo> ExportDocument(SectionDocument document, ICacheStreamProvider provider, string cacheSalt, string name, string urlTemplate, string extension, IDictionary<string,string> extensionSettings)
        {
            name = string.IsNullOrEmpty(name) ? cacheSalt : name;

            // Fills only {1} with the salt and turns {0} and {2} into {0} and {1} for later
            // substitution by the stream provider. For example, "r/{1}/{0}/{2}" becomes
            // "r/abc/{0}/{1}" when the salt is abc. Any other placeholder in urlTemplate makes
            // Format throw.
            string relativePathPattern = string.Format(urlTemplate,"{0}",cacheSalt, "{1}");
            var streamProvider = new ResourceStreamProvider(cacheSalt, name, relativePathPattern, provider);

            if (_configuration.GetExtensionProperty<bool>(extension, ext => ext.UseHtmlOutput))
            {
                var htmlOutput = new OutputHtmlResource(provider, relativePathPattern, cacheSalt, name);
                ExportHtml(document, streamProvider, extension, extensionSettings, htmlOutput);

                return htmlOutput.Resources.Concat(BuildResources(streamProvider));
            }

            ExportDocument(document, streamProvider, extension, extensionSettings);

            return BuildResources(streamProvider);
        }

        /// <summary>
        /// Deferred LINQ projection: provider.Resources is read when the result is enumerated, not
        /// when this method returns.
        /// </summary>
        static IEnumerable<ResourceInfo> BuildResources(ResourceStreamProvider provider)
        {
            return provider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId));
        }

        /// <summary>
        /// The DocumentId metadata and the TOC URL must both be added before Export runs, so the
        /// renderer can include them in its output.
        /// </summary>
        private void ExportHtml(SectionDocument document, ResourceStreamProvider streamProvider, string extension,
            IDictionary<string, string> extensionSettings, OutputHtmlResource output)
        {
            var rendererExt = _provider.FetchExtension(extension);
            var renderer = rendererExt.Instance;
            try
            {
                string documentIdStr;
                if (extensionSettings != null && extensionSettings.TryGetValue("DocumentId", out documentIdStr))
                {
                    AddMetadata(renderer, "DocumentId", documentIdStr);
                }

                var htmlExport = renderer as HtmlExport;
                if (htmlExport != null)
                {
                    // Only the HtmlExport type gets page margins switched on; other HTML-capable
                    // renderers keep their own defaults.
                    htmlExport.IncludePageMargins = true;
                }
                RenderTocStream(document, renderer, extensionSettings, streamProvider);
                renderer.Export(document, output, string.Empty);
            }
            finally
            {
                _provider.ReleaseExtension(rendererExt);
            }
        }

        /// <summary>
        /// The MIME type and file extension of the output stream come from the extension's
        /// configuration entry. The stream is disposed as soon as rendering finishes.
        /// </summary>
        private void ExportDocument(SectionDocument document, ResourceStreamProvider provider, string extension, IDictionary<string, string> extensionSettings)
        {
            var rendererExt = _provider.FetchExtension(extension);
            var renderer = rendererExt.Instance;
            try
            {
                var type = _configuration.GetExtensionProperty(extension, ext => new { MIMEType = ext.MIMEType, Extension = ext.Extension });
                var stream = provider.CreatePrimaryStream(type.MIMEType, type.Extension);
                string printOnOpenSetting;
                bool printOnOpenSettingValue;
                // PrintOnOpen is applied only when it parses as a bool ("true" or "False" in any
                // case). Missing or unparsable values leave the renderer's option unchanged.
                if (extensionSettings != null && extensionSettings.TryGetValue("PrintOnOpen", out printOnOpenSetting) &&
                    bool.TryParse(printOnOpenSetting, out printOnOpenSettingValue))
                {
                    SetOptionValue(renderer, "OnlyForPrint", printOnOpenSettingValue);
                }

                using (Stream output = stream.OpenStream())
                {
                    renderer.Export(document, output);
                }
            }
            finally
            {
                _provider.ReleaseExtension(rendererExt);
            }
        }

        /// <summary>
        /// Sets instance.Options.&lt;optionName&gt; through reflection. Each missing step (no
        /// Options property, a null Options value, or no such option) returns quietly. Any
        /// exception, such as a type mismatch in SetValue, is traced as a warning and swallowed, so
        /// export goes on without the option.
        /// </summary>
        static void SetOptionValue(object instance, string optionName, object optionValue)
        {
            try
            {
                PropertyInfo optionsProperty = instance.GetType().GetProperty("Options");
                if (optionsProperty == null)
                    return;
                object options = optionsProperty.GetValue(instance, new object[0]);
                if (options == null)
                    return;

                var optionProperty = options.GetType().GetProperty(optionName);
                if (optionProperty == null)
                    return;
                optionProperty.SetValue(options, optionValue, new object[0]);
            }
            catch (Exception)
            {
                DiagContext.Runner.TraceWarning(string.Format("Failed to update property '{0}' of '{1}'", optionName, (instance == null) ? "null" : instance.GetType().FullName));
                // Ignore exceptions
            }
        }

        /// <summary>
        /// A TOC JSON stream is produced only when the settings contain TocStream parsing to true.
        /// Its URI is then passed to the renderer as tocUrl metadata. A null stream from
        /// TocSerializer means no metadata is added.
        /// </summary>
        private static void RenderTocStream(SectionDocument document, IDocumentExport renderer,
            IDictionary<string,string> settings, ResourceStreamProvider streamProvider)
        {
            if (settings == null) {
                return;
            }
            string tocStreamSetting;
            if (!settings.TryGetValue("TocStream", out tocStreamSetting)) {
                return;
            }
            bool createTocStream;
            if (!bool.TryParse(tocStreamSetting, out createTocStream) || !createTocStream) {
                return;
            }

            var tocStream = TocSerializer.CreateJsonStream(streamProvider, document);
            if (tocStream == null) {
                return;
            }
            AddMetadata(renderer, "tocUrl", tocStream.Uri.ToString());
        }

        /// <summary>
        /// Looks for a public AddMetadata(string, string) on the renderer's runtime type; renderers
        /// without one are skipped. Exceptions thrown inside the call reach the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static void AddMetadata(IDocumentExport renderer, string key, string value)
        {
            MethodInfo method = renderer.GetType().GetMethod("AddMetadata", new Type[] {typeof (string), typeof (string)});
            if (method == null) {
                return;
            }
            method.Invoke(renderer, new object[] { key, value });
        }
    }
}
