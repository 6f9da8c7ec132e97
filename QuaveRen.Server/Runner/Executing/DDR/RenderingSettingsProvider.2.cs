/*
 * Builds the default settings for a rendering extension. It starts from the extension's own
 * supported settings when the instance is IConfigurable, or from an empty collection otherwise. It
 * then overlays fixed defaults chosen by the extension's name, compared in lower case. Names
 * without a case return the starting settings unchanged. The isFplReport flag affects only the
 * Excel pagination default.
 */
using System;
using System.Collections.Specialized;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class RenderingSettingsProvider : IRenderingSettingsProvider<IRenderingExtension>
    {
        public NameValueCollection GetDefaultSettings(IReportExtension<IRenderingExtension> extension, bool isFplReport)
        {
            if (extension == null)
            {
                throw new ArgumentNullException("extension");
            }

            // Remains an empty collection when the instance is not IConfigurable or
            // GetSupportedSettings returns null.
            var settings = new NameValueCollection();
            var configurableExtension = extension.Instance as IConfigurable;
            if (configurableExtension != null)
            {
                var supportedSettings = configurableExtension.GetSupportedSettings();
                if (supportedSettings != null)
                {
                    settings = supportedSettings.GetSettings();
                }
            }

            return ApplySpecificDefaults(extension.Name, settings, isFplReport);
        }

        private NameValueCollection ApplySpecificDefaults(string extensionName, NameValueCollection settings, bool isFplReport)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Lower-casing makes the match case-insensitive, so "PDF" and "pdf" reach the same
            // case.
            switch (extensionName.ToLowerInvariant())
            {
                case "html":
                    // Set replaces any value the extension already supplied; bool.ToString yields
                    // "True" and "False".
                    settings.Set("StyleStream", false.ToString());
                    settings.Set("OutputTOC", false.ToString());
                    settings.Set("WebViewer", true.ToString());
                    settings.Set("Interactivity", true.ToString());
                    // The link provider and interactivity renderer are passed as
                    // assembly-qualified type names.
                    settings.Set("LinkProvider", typeof(HtmlLinkProvider).AssemblyQualifiedName);
                    settings.Set("InteractivityRenderer", typeof(HtmlInteractivityRenderer).AssemblyQualifiedName);
                    settings.Set("StreamingEnabled", false.ToString());
                    break;
                case "mht":
                    settings.Set("StyleStream", false.ToString());
                    settings.Set("MhtOutput", true.ToString());
                    settings.Set("OutputTOC", false.ToString());
                    break;
                case "image":
                    settings.Set("ImageType", "TIFF");
                    break;
                case "word":
                    settings.Set("UseMhtOutput", "on");
                    break;
                case "docx":
                    settings.Set("FileFormat", "OOXML");
                    break;
                case "ddf":
                    // Each call generates a new GUID, so every settings collection built for DDF
                    // carries a distinct document id.
                    settings.Add("DocumentId", Guid.NewGuid().ToString());
                    settings.Set("OmitLayout", true.ToString());
                    break;
                case "pdf":
                    settings.Set("EmbedFonts", "All");
                    break;
                case "excel":
                    settings.Set("MultiSheet", "false");
                    // Pagination is "true" only for FPL reports and "false" otherwise, written in
                    // lower case, unlike the bool.ToString values used in the other cases.
                    settings.Set("Pagination", isFplReport ? "true": "false");
                    break;
            }

            return settings;
        }
    }
}
