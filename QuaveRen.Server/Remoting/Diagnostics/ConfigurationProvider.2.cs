using System;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Configuration provider for <see cref="QuaveRen.Server.Remoting.Diagnostics.DiagnosticService"/>
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// Holds the caller's array itself, so later changes to that array affect each
        /// configuration opened afterwards.
        /// </summary>
        private readonly Type[] _fixtures;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationProvider"/> with the <paramref name="fixtures"/>.
        /// </summary>
        /// <param name="fixtures">Fixtures types that must be diagnosed</param>
        /// <exception cref="ArgumentNullException"><paramref name="fixtures"/> is null</exception>
        public ConfigurationProvider(Type[] fixtures)
        {
            // A null list is rejected; an empty array is accepted and gives a configuration with
            // no fixtures.
            if (fixtures == null)
            {
                throw new ArgumentNullException("fixtures");
            }

            _fixtures = fixtures;
        }

        /// <summary>
        /// Creates new configuration.
        /// </summary>
        /// <returns>Created configuration</returns>
        public DiagnosticsConfiguration OpenConfiguration()
        {
            // A fresh configuration is built on each call, so one caller's changes do not reach
            // another.
            var configuration = new DiagnosticsConfiguration();
            foreach (var fixture in _fixtures)
            {
                // The assembly-qualified name is stored so that Type.GetType can resolve the
                // fixture later from any assembly.
                configuration.Fixtures.Add(new FixtureElement(fixture.AssemblyQualifiedName));
            }

            return configuration;
        }
    }
}
