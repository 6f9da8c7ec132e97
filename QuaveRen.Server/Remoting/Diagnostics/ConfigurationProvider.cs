/*
 * Builds a DiagnosticsConfiguration from the fixture types given at construction, adding one
 * FixtureElement per type by its assembly-qualified name, in the given order; every
 * OpenConfiguration call makes a fresh configuration.
 */
using System;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly Type[] _fixtures;

        public ConfigurationProvider(params Type[] fixtures)
        {
            if (fixtures == null) throw new ArgumentNullException("fixtures");

            _fixtures = fixtures;
        }

        public DiagnosticsConfiguration OpenConfiguration()
        {
            var configuration = new DiagnosticsConfiguration();
            foreach (var type in _fixtures)
            {
                configuration.Fixtures.Add(new FixtureElement(type.AssemblyQualifiedName));
            }
            return configuration;
        }
    }
}
