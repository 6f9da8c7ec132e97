using System;
using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// The host of the <see cref="QuaveRen.Server.Remoting.Diagnostics.DiagnosticService"/>.
    /// </summary>
    public class DiagnosticServiceHost : ServiceHost
    {
        private readonly IConfigurationProvider _configurationProvider;
        private readonly DiagnosticsConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticServiceHost"/> with the <paramref name="configurationProvider"/>.
        /// </summary>
        /// <param name="configurationProvider">The configurationProvider provider of diagnostics</param>
        /// <exception cref="ArgumentNullException"><paramref name="configurationProvider"/> is null</exception>
        public DiagnosticServiceHost(IConfigurationProvider configurationProvider)
            : base(typeof(DiagnosticService), new Uri[0])
        {
            if (configurationProvider == null)
            {
                throw new ArgumentNullException("configurationProvider");
            }

            _configurationProvider = configurationProvider;
            // The configuration is opened once, when the host is built, and every service call
            // shares it.
            _configuration = _configurationProvider.OpenConfiguration();
        }

        /// <summary>
        /// Diagnostics configuration.
        /// </summary>
        public DiagnosticsConfiguration DiagnosticsConfiguration
        {
            get { return _configuration; }
        }
    }
}
