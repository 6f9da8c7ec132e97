namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Linq;

    using QuaveRen.Server.Runner.Resources;

    /// <summary>Represents report extensions configuration.</summary>
    internal class ExtensionConfiguration
    {
        /// <summary>Lazy instance of reporting configuration.</summary>
        private readonly Lazy<ReportingConfiguration> _config;

        /// <summary>Gets instance of reporting configuration.</summary>
        public ReportingConfiguration Config
        {
            get { return this._config.Value; }
        }

        /// <summary>Initializes new instance of <see cref="ExtensionConfiguration"/> class.</summary>
        public ExtensionConfiguration()
        {
            // The configuration is read on first use of Config, not in the constructor, so a
            // configuration error only surfaces when an extension is looked up.
            this._config = new Lazy<ReportingConfiguration>(() => new ReportingConfiguration(Configuration.QuaveRen));
        }

        /// <summary>Gets instances of export extensions.</summary>
        /// <typeparam name="TResult">The type of result.</typeparam>
        /// <param name="extensionName">Extension name.</param>
        /// <param name="getter">Extension property getter.</param>
        /// <returns>Returns extension by name.</returns>
        /// <exception cref="InvalidOperationException">Thrown when unable to find required extension.</exception>
        public TResult GetExtensionProperty<TResult>(string extensionName, Func<ExportExtension, TResult> getter)
        {
            // Extension names are matched case-insensitively and the first match wins, so a
            // duplicate name further down the list is never returned.
            var extension = this.Config.ExportExtensions.FirstOrDefault(ext => ext.Name.Equals(extensionName, StringComparison.OrdinalIgnoreCase));
            if (extension == null)
            {
                throw new InvalidOperationException(string.Format("Unable to find '{0}' export extension.", extensionName));
            }

            // The getter runs on the matched extension, so the caller reads one property without
            // holding the extension itself.
            return getter(extension);
        }
    }
}
