/*
 * Creates rendering extensions by format name from the reporting configuration; the exporter
 * fetches and releases them through this provider. A PDF request is served by
 * PdfThroughRdfRenderingExtension when UsePdfExportFilter is on. Otherwise the first configured
 * extension whose menu name matches is loaded by reflection, gets its configured property values
 * if it is configurable, and is traced. No match yields null.
 */
using System;
using System.Reflection;
using System.Text;
using QuaveRen.Server.Diagnostics;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Export.Html.PageDocument;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DdrExtensionProvider : ExtensionProvider<IRenderingExtension>
    {
        private const string UsePdfExportFilterSetting = "UsePdfExportFilter";

        protected override IRenderingExtension InstantiateExtension(string name)
        {
            var config = new ReportingConfiguration(new ConfigurationProvider());
            // The PDF branch is checked first and bypasses the configured list; UsePdfExportFilter
            // counts as false when absent.
            if (String.Equals("PDF", name, StringComparison.OrdinalIgnoreCase)
                && config.Settings.Get(UsePdfExportFilterSetting, false))
            {
                return new PdfThroughRdfRenderingExtension();
            }
            foreach (RenderingExtensionInfo rendExt in config.RenderingExtensions)
            {
                // Case-insensitive match; a request for pdf with the filter off also ends up here.
                if (rendExt.MenuName.ToLowerInvariant() != name.ToLowerInvariant())
                    continue;

                var renderAssembly = Assembly.Load(new AssemblyName(rendExt.AssemblyName));
                // CreateInstance returns null when the type is not in the assembly.
                var renderExt = renderAssembly.CreateInstance(rendExt.TypeName);

                var renderConfig = renderExt as IConfigurable; //configurable render extension
                if (renderConfig != null)
                {
                    var renderSettings = renderConfig.GetSupportedSettings();
                    if (renderSettings != null)
                    {
                        var nvSettings = renderSettings.GetSettings();
                        foreach (PropertyElement p in rendExt.Settings)
                        {
                            // Unresolvable types are skipped; for example Type System.Int32 with
                            // Value 72 converts to 72 and is stored as "72", while a value that
                            // does not parse throws out of this method.
                            var t = Type.GetType(p.Type, false);
                            if (t == null) continue;
                            var value = t.IsEnum ? Enum.Parse(t, p.Value) : Convert.ChangeType(p.Value, t);
                            nvSettings.Set(p.Property, value.ToString());
                        }
                        renderSettings.ApplySettings(nvSettings);
                    }
                }

                var diagMessage = new StringBuilder();
                diagMessage.Append("The '");
                diagMessage.Append(name);
                diagMessage.Append("' renderer of type '");
                diagMessage.Append(rendExt.TypeName);
                diagMessage.Append("' was created from '");
                diagMessage.Append(rendExt.AssemblyName);
                diagMessage.Append("' assembly.");
                DiagContext.Runner.TraceInformation(diagMessage.ToString());

                // An instance that does not implement IRenderingExtension yields null, as a
                // missing match does.
                return renderExt as IRenderingExtension;
            }
            return null;
        }
    }
}
