/*
 * Builds the starting settings for a rendering extension, taking the extension's own supported
 * settings when it is configurable and an empty collection otherwise. Fixed per-format overrides,
 * chosen by extension name, are then applied on top. The exporter layers request settings over the
 * result.
 */
using System;
using System.Collections.Specialized;
using GrapeCity.QuaveRen.Extensibility.Rendering;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class RenderingSettingsProvider : IRenderingSettingsProvider<IRenderingExtension>
    {
        public NameValueCollection GetDefaultSettings(IReportExtension<IRenderingExtension> extension, bool isFplReport)
        {
            if (extension == null)
                throw new ArgumentNullException(nameof(extension));

            var settings = new NameValueCollection();
            var configurable = extension.Instance as IConfigurable;
            if (configurable != null)
            {
                var supportedSettings = configurable.GetSupportedSettings();
                if (supportedSettings != null)
                {
                    // The collection returned here is the one the format overrides are written
                    // into.
                    settings = supportedSettings.GetSettings();
                }
            }
            return ApplySpecificDefaults(extension.Name, settings, isFplReport);
        }

        private NameValueCollection ApplySpecificDefaults(string extensionName, NameValueCollection settings, bool isFplReport)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // Names are matched in lower case, so "PDF" and "pdf" get the same defaults; unlisted
            // names return the settings unchanged.
            switch (extensionName.ToLowerInvariant())
            {
                case "html":
                    // bool.ToString gives "False" and "True" with a capital letter, while some
                    // formats below use lowercase literals instead.
                    settings.Set("StyleStream", false.ToString());
                    settings.Set("OutputTOC", false.ToString());
                    settings.Set("WebViewer", true.ToString());
                    settings.Set("Interactivity", true.ToString());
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
                    // Add appends to any existing DocumentId value instead of replacing it, and a
                    // new GUID is generated on every call.
                    settings.Add("DocumentId", Guid.NewGuid().ToString());
                    settings.Set("OmitLayout", true.ToString());
                    break;
                case "pdf":
                    settings.Set("EmbedFonts", "All");
                    break;
                case "excel":
                    settings.Set("MultiSheet", "false");
                    // Only the excel branch depends on the report kind: an FPL report gets
                    // Pagination "true", and any other report gets "false".
                    settings.Set("Pagination", isFplReport ? "true" : "false");
                    break;
            }

            return settings;
        }
    }
}
