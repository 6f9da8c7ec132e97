/*
 * Builds the reporting configuration lazily from Resources.Configuration.QuaveRen on first use. It
 * looks up an export extension by name, ignoring case, and returns whatever the caller's getter
 * reads from it.
 */
using System;
using System.Linq;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal class ExtensionConfiguration
    {
        /// <summary>
        /// Lazy in its default thread-safe mode builds the configuration once per instance, even
        /// under concurrent first access.
        /// </summary>
        private readonly Lazy<ReportingConfiguration> _config = new Lazy<ReportingConfiguration>(
            () => new ReportingConfiguration(
                Resources.Configuration.QuaveRen));

        public ReportingConfiguration Config => _config.Value;

        public TResult GetExtensionProperty<TResult>(string extensionName, Func<ExportExtension, TResult> getter)
        {
            var documentExtension = Config.ExportExtensions.FirstOrDefault(ext => ext.Name.Equals(extensionName, StringComparison.OrdinalIgnoreCase));
            // An unknown extension name throws instead of handing the getter a null.
            if (documentExtension == null)
            {
                throw new InvalidOperationException($"Unable to find '{extensionName}' export extension.");
            }

            return getter(documentExtension);
        }
    }
}
