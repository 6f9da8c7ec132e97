/*
 * Creates export plugins by name from the reporting configuration. InstantiateExtension scans the
 * configured export extensions for a case-insensitive name match, loads the named type, creates it
 * and copies each configured setting onto a public property by reflection. A failure on one entry
 * is traced and the scan moves on to the next matching entry; null is returned when no entry
 * yields an IDocumentExport.
 */
using System;
using System.Linq;
using System.Reflection;
using QuaveRen.Server.Diagnostics;
using GrapeCity.QuaveRen.Export;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal class ArExtensionProvider : ExtensionProvider<IDocumentExport>
    {
        private readonly ReportingConfiguration _config;

        public ArExtensionProvider(ExtensionConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            _config = configuration.Config;
        }

        protected override IDocumentExport InstantiateExtension(string name)
        {
            foreach (ExportExtension e in _config.ExportExtensions)
            {
                if (String.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // An unknown type name gives null here, which makes CreateInstance throw
                        // and lands in the catch.
                        Type type = Type.GetType(e.Type, false);
                        var renderer = Activator.CreateInstance(type) as IDocumentExport;

                        DiagContext.Runner.TraceInformation(
                            $"The '{name}' renderer of type '{type.FullName}' was created from '{type.Assembly.FullName}' assembly.");

                        // An object that is not an IDocumentExport is dropped, and later entries
                        // with the same name are tried.
                        if (renderer == null)
                            continue;

                        foreach (PropertyElement setting in e.Settings)
                        {
                            PropertyInfo pi = renderer.GetType().GetProperty(setting.Property);
                            Type propertyType = Type.GetType(setting.Type, false);
                            // Settings that name an unknown property or type are skipped one at a
                            // time.
                            if (pi == null || propertyType == null)
                                continue;

                            // Enum values are parsed by name; other values go through
                            // Convert.ChangeType, so "true" becomes a bool and "12" an int. A
                            // value that fails to convert throws, and the catch discards the whole
                            // renderer.
                            var value = propertyType.IsEnum
                                            ? Enum.Parse(propertyType, setting.Value)
                                            : Convert.ChangeType(setting.Value, propertyType);

                            pi.SetValue(renderer, value, null);
                        }
                        return renderer;
                    }
                    catch
                    {
                        DiagContext.Runner.TraceError("Unable to create renderer of type " + e.Type);
                    }
                }
            }
            return null;
        }
    }
}
