/*
 * Creates export renderers by name from the ExportExtensions section of the configuration. A
 * matching entry's Type string is loaded and instantiated, and its configured settings are
 * assigned to the new instance's properties. Entries that fail are traced, and the search moves on
 * to later entries with the same name.
 */
using System;
using QuaveRen.Server.Diagnostics;
using GrapeCity.QuaveRen.Export;

namespace QuaveRen.Server.Runner.Executing.AR
{
    class ArExtensionProvider : ExtensionProvider<IDocumentExport>
    {
        readonly ReportingConfiguration _config;

        public ArExtensionProvider(ExtensionConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");
            _config = configuration.Config;
        }

        /// <summary>
        /// Returns a new instance on every call, or null when no entry yields one. The base class
        /// turns null into an InvalidOperationException.
        /// </summary>
        protected override IDocumentExport InstantiateExtension(string name)
        {
            foreach (ExportExtension extConfig in _config.ExportExtensions)
            {
                if (!string.Equals(extConfig.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // An unknown type name yields null here, so Activator throws. The catch below
                    // then logs the failure and the loop moves to the next entry.
                    Type instanceType = Type.GetType(extConfig.Type, false);
                    IDocumentExport instance = Activator.CreateInstance(instanceType) as IDocumentExport;
                    DiagContext.Runner.TraceInformation(string.Format("The '{0}' renderer of type '{1}' was created from '{2}' assembly.", name, instanceType.FullName, instanceType.Assembly.FullName));
                    if (instance == null)
                        continue;
                    foreach (PropertyElement setting in extConfig.Settings)
                    {
                        var property = instance.GetType().GetProperty(setting.Property);
                        var propertyType = Type.GetType(setting.Type, false);
                        if (property == null || propertyType == null)
                            continue;
                        // Enum settings are parsed by member name. Other values go through
                        // Convert.ChangeType. Settings naming an unknown property or type are
                        // skipped.
                        object value = propertyType.IsEnum ? Enum.Parse(propertyType, setting.Value) : Convert.ChangeType(setting.Value, propertyType);
                        property.SetValue(instance, value, null);
                    }
                    return instance;
                }
                catch
                {
                    DiagContext.Runner.TraceError("Unable to create renderer of type " + extConfig.Type);
                    // Ignore
                }
            }
            return null;
        }
    }
}
