/*
 * Creates a rendering extension by name from the reporting configuration. PDF is routed through
 * PdfThroughRdfRenderingExtension when the UsePdfExportFilter setting is on. Otherwise the first
 * configured extension whose menu name matches is loaded from its assembly, given its configured
 * property values if it is configurable, and traced.
 */
using System;
using System.Reflection;
using System.Text;
using QuaveRen.Server.Diagnostics;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Extensibility.Rendering;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DdrExtensionProvider : ExtensionProvider<IRenderingExtension>
    {
        private const string UsePdfExportFilterSetting = "UsePdfExportFilter";

        protected override IRenderingExtension InstantiateExtension(string name)
        {
            var configuration = new ReportingConfiguration(new ConfigurationProvider());
            // Checked before the configured list, so with the setting on, a configured PDF entry
            // is never used.
            if (String.Equals("PDF", name, StringComparison.OrdinalIgnoreCase) &&
                configuration.Settings.Get(UsePdfExportFilterSetting, false))
            {
                return new PdfThroughRdfRenderingExtension();
            }
            foreach (RenderingExtensionInfo extensionInfo in configuration.RenderingExtensions)
            {
                // The comparison ignores case; only the first match is built, since the loop
                // returns from inside.
                if (extensionInfo.MenuName.ToLowerInvariant() != name.ToLowerInvariant())
                    continue;
                var extensionAssembly = Assembly.Load(new AssemblyName(extensionInfo.AssemblyName));
                // Assembly.CreateInstance returns null when the type is not found, and that null
                // then flows through to the return value.
                var extension = extensionAssembly.CreateInstance(extensionInfo.TypeName);

                var configurableExtension = extension as IConfigurable;
                if (configurableExtension != null)
                {
                    ISettings settings = configurableExtension.GetSupportedSettings();
                    if (settings != null)
                    {
                        var nameValueCollection = settings.GetSettings();
                        foreach (PropertyElement property in extensionInfo.Settings)
                        {
                            // Properties whose type name cannot be resolved are skipped rather
                            // than failing the whole extension.
                            Type type = Type.GetType(property.Type, false);
                            if (type == null)
                            {
                                continue;
                            }
                            // Enum values are parsed by member name and other values are converted
                            // to the declared type, then stored back as strings; a value that
                            // fails to parse throws out of this method.
                            var value = type.IsEnum ? Enum.Parse(type, property.Value) : Convert.ChangeType(property.Value, type);
                            nameValueCollection.Set(property.Property, value.ToString());
                        }
                        settings.ApplySettings(nameValueCollection);
                    }
                }

                var messageStringBuilder = new StringBuilder();
                messageStringBuilder.Append("The '").Append(name).Append("' renderer of type '").Append(extensionInfo.TypeName)
                .Append("' was created from '").Append(extensionInfo.AssemblyName).Append("' assembly.");
                DiagContext.Runner.TraceInformation(messageStringBuilder.ToString());
                // Yields null if the created object is not an IRenderingExtension; no matching
                // entry at all also yields null.
                return extension as IRenderingExtension;
            }
            return null;
        }
    }
}
