/*
 * Turns a section document into downloadable resources. ExportDocument builds a
 * ResourceStreamProvider keyed by the cache salt, then either runs an HTML-producing exporter into
 * an OutputHtmlResource or writes the exporter's output into a single primary stream, and returns
 * ResourceInfo entries for everything written. Exporters come from an ArExtensionProvider that
 * shares this class's ExtensionConfiguration, which also says whether a format uses HTML output
 * and gives its MIME type and extension. Each fetched exporter is released in a finally block.
 * Static helpers handle the native rdf format on their own: stamping an evaluation banner,
 * embedding a document id bookmark, saving to a primary stream and caching that stream again under
 * the document id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Diagnostics;
using GrapeCity.QuaveRen.Export;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.Export.Html;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal class ARDocumentRenderer
    {
        private const string RdfExportExtension = "rdf";
        private const string RdfFileExtension = ".rdf";
        private const string RdfMIMEType = "application/rdf";
        /// <summary>
        /// Shared by this class and _provider, so the format flags read here match the exporters
        /// the provider creates.
        /// </summary>
        private readonly ExtensionConfiguration _configuration;
        private readonly ArExtensionProvider _provider;

        public ARDocumentRenderer()
        {
            _configuration = new ExtensionConfiguration();
            _provider = new ArExtensionProvider(_configuration);
        }

        /// <summary>
        /// Only "rdf" counts, compared without case, so "RDF" matches but ".rdf" with its dot does
        /// not.
        /// </summary>
        public static bool IsDocumentFormat(string extension)
        {
            return string.Equals(extension, RdfExportExtension, StringComparison.OrdinalIgnoreCase);
        }

        public static string PrimaryMimeType
        {
            get { return RdfMIMEType; }
        }

        public static void DrawEvaluationBanner(SectionDocument document)
        {
            // One font object is shared by the banners on all pages.
            var fnt = new Font("Arial", 9);
            foreach (var page in document.Pages)
            {
                // A strip along the bottom 0.55 page units of each page, spanning the full page
                // width.
                var rc = new RectangleF(0, page.Height - 0.55f, page.Width, 0.55f);
                // Pages wider than 3.2 units lose 0.6 from each side; e.g. a width of 8.5 gives a
                // strip starting at x 0.6 that is 7.3 wide, while a 3-unit page keeps its full
                // width.
                if (rc.Width > 3.2f)
                {
                    rc.Inflate(-0.6f, 0);
                }
                // Drawing state is set on every page because each page holds its own colors,
                // alignment and font.
                page.ForeColor = Color.Red;
                page.BackColor = Color.White;
                page.TextAlignment = TextAlignment.Left;
                page.TextAngle = 0;
                page.WordWrap = true;
                page.Font = fnt;
                page.DrawText(Resources.SR.EvaluationBannerText, rc);
            }
        }

        public static void EmbedDocumentId(SectionDocument document, string documentId)
        {
            // An empty document gets no id.
            if (document.Pages.Count == 0)
                return;
            var page = document.Pages[0];
            // The id is stored as a bookmark named with the "##DocumentId:" prefix on the first
            // page, with an empty rectangle so it covers no area; Begin and End must come in
            // pairs.
            page.ControlInfoBegin(ControlType.Bookmark, "##DocumentId:" + documentId, RectangleF.Empty);
            page.ControlInfoEnd();
        }

        public static void SaveDocument(SectionDocument document, ResourceStreamProvider provider)
        {
            // The stream is disposed right after saving.
            using (var stream = provider.CreatePrimaryStream(RdfMIMEType, RdfFileExtension).OpenStream())
            {
                document.Save(stream);
            }
        }

        public static void CacheSectionReport(ILocalCache cache, ITaskPolicy policy, string documentId, ResourceStreamProvider provider)
        {
            // Without a cache or an id there is nothing to key the copy by, so the call returns
            // quietly.
            if (cache == null || string.IsNullOrEmpty(documentId))
                return;

            // Only the first resource written by the provider is copied, taken as the primary
            // stream.
            var primaryStreamInfo = provider.Resources.FirstOrDefault();
            if (primaryStreamInfo == null)
                return;

            var primaryStream = cache.Get(primaryStreamInfo.CacheId);
            // The primary stream is read back from the cache by its cache id; if it has already
            // left the cache, the caller gets an InformationException instead of a silent miss.
            if (primaryStream == null)
                throw new InformationException("The document is not present in the cache. Please update maximum cache age for the report.");

            // Inserts the same stream again under the document id, with high priority and the task
            // policy's expiration, so later lookups by id find it.
            cache.Insert(documentId, CacheItemPriority.High, policy.CachePolicy.Expiration, primaryStream);
        }

        public IEnumerable<ResourceInfo> ExportDocument(SectionDocument document, ICacheStreamProvider provider, string cacheSalt, string name, string urlTemplate, string extension, IDictionary<string, string> extensionSettings)
        {
            // An empty name falls back to the cache salt.
            name = string.IsNullOrEmpty(name) ? cacheSalt : name;
            // Fills only the second slot of the template and writes the others back as
            // placeholders; e.g. "r/{1}/{0}/{2}" with salt "abc" becomes "r/abc/{0}/{1}", ready to
            // be formatted later with a resource name and one more value.
            var resourceUrlTemplate = string.Format(urlTemplate, "{0}", cacheSalt, "{1}");
            var streamProvider = new ResourceStreamProvider(cacheSalt, name, resourceUrlTemplate, provider);
            if (_configuration.GetExtensionProperty<bool>(extension, x => x.UseHtmlOutput))
            {
                var htmlOutput = new OutputHtmlResource(provider, resourceUrlTemplate, cacheSalt, name);
                ExportHtml(document, streamProvider, extension, extensionSettings, htmlOutput);
                // HTML pages come first in the result, followed by any side streams the stream
                // provider wrote, such as a table of contents.
                return htmlOutput.Resources.Concat(BuildResources(streamProvider));
            }
            ExportDocument(document, streamProvider, extension, extensionSettings);
            return BuildResources(streamProvider);
        }

        /// <summary>
        /// Maps each written stream to a ResourceInfo, turning its Uri into a string.
        /// </summary>
        private static IEnumerable<ResourceInfo> BuildResources(ResourceStreamProvider provider)
        {
            return provider.Resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId));
        }

        private void ExportHtml(SectionDocument document, ResourceStreamProvider streamProvider, string extension, IDictionary<string, string> extensionSettings, OutputHtmlResource output)
        {
            var reportExtension = _provider.FetchExtension(extension);
            var exporter = reportExtension.Instance;
            try
            {
                string documentId;
                // A "DocumentId" setting is handed to the exporter as metadata through reflection.
                if (extensionSettings != null && extensionSettings.TryGetValue("DocumentId", out documentId))
                {
                    AddMetadata(exporter, "DocumentId", documentId);
                }

                var htmlExport = exporter as HtmlExport;
                if (htmlExport != null)
                    htmlExport.IncludePageMargins = true;

                // Runs before Export so the tocUrl metadata is already on the exporter when the
                // pages are written.
                RenderTocStream(document, exporter, extensionSettings, streamProvider);

                // Output goes to the OutputHtmlResource, not to the stream provider.
                exporter.Export(document, output, string.Empty);
            }
            finally
            {
                _provider.ReleaseExtension(reportExtension);
            }
        }

        private void ExportDocument(SectionDocument document, ResourceStreamProvider provider, string extension, IDictionary<string, string> extensionSettings)
        {
            var renderer = _provider.FetchExtension(extension);
            var exporter = renderer.Instance;
            try
            {
                var mimeTypeAndExtension = _configuration.GetExtensionProperty<Tuple<string, string>>(extension, x => Tuple.Create(x.MIMEType, x.Extension));
                // Created before the export with the MIME type and extension configured for this
                // format, so it is the first resource listed.
                StreamInfo primaryStreamInfo = provider.CreatePrimaryStream(mimeTypeAndExtension.Item1, mimeTypeAndExtension.Item2);

                // NOTE: Apply server setting "PrintOnOpen" to renderer setting "OnlyForPrint".
                string printOnOpen;
                bool printOnOpenValue;
                if (extensionSettings != null && extensionSettings.TryGetValue("PrintOnOpen", out printOnOpen))
                {
                    // Values that do not parse as a boolean are ignored, and the exporter keeps
                    // its own setting.
                    if (Boolean.TryParse(printOnOpen, out printOnOpenValue))
                        SetOptionValue(exporter, "OnlyForPrint", printOnOpenValue);
                }

                using (Stream stream = primaryStreamInfo.OpenStream())
                {
                    exporter.Export(document, stream);
                }
            }
            finally
            {
                _provider.ReleaseExtension(renderer);
            }
        }

        /// <summary>
        /// Follows instance.Options.&lt;optionName&gt; by reflection. A missing Options property, a
        /// null Options value or a missing option ends the call with no change. Any exception is
        /// traced as a warning instead of thrown, so the export goes on.
        /// </summary>
        private static void SetOptionValue(object instance, string optionName, object optionValue)
        {
            try
            {
                var pi = instance.GetType().GetProperty("Options");
                if (pi == null) return;

                object options = pi.GetValue(instance, new object[0]);
                if (options == null) return;

                PropertyInfo onlyForPrintProperty = options.GetType().GetProperty(optionName);
                if (onlyForPrintProperty == null) return;

                onlyForPrintProperty.SetValue(options, optionValue, new object[0]);
            }
            catch (Exception)
            {
                DiagContext.Runner.TraceWarning(String.Format("Failed to update property '{0}' of '{1}'", optionName, instance == null ? "null" : instance.GetType().FullName));
            }
        }

        private static void RenderTocStream(SectionDocument document, IDocumentExport renderer, IDictionary<string, string> settings, ResourceStreamProvider streamProvider)
        {
            if (settings == null)
                return;
            string tocStream;
            if (!settings.TryGetValue("TocStream", out tocStream))
                return;
            bool result;
            // Only a value that Boolean.TryParse reads as true, such as "true" or "True", turns
            // this on; "1" or "yes" do not.
            if (!Boolean.TryParse(tocStream, out result) || !result)
                return;
            // Writes the table of contents as a JSON stream next to the document; a null result
            // leaves the exporter without a tocUrl.
            StreamInfo stream = TocSerializer.CreateJsonStream(streamProvider, document);
            if (stream == null)
                return;
            AddMetadata(renderer, "tocUrl", stream.Uri.ToString());
        }

        private static void AddMetadata(IDocumentExport renderer, string key, string value)
        {
            // Exporters without a public AddMetadata(string, string) method simply skip the
            // metadata.
            var mi = renderer.GetType().GetMethod("AddMetadata", new [] {typeof(string), typeof(string)});
            if (mi == null)
                return;

            mi.Invoke(renderer, new object[] {key, value});
        }
    }
}
