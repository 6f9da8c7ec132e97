using System;
using System.Collections.Generic;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Makes the fixtures of a diagnosis: each gets the services and the parameters of the request
    /// to call its tests with.
    /// </summary>
    public sealed class FixtureFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDictionary<string, string> _parameters;

        public FixtureFactory(IServiceProvider serviceProvider, IDictionary<string, string> parameters)
        {
            _serviceProvider = serviceProvider;
            _parameters = parameters;
        }

        public Fixture Create(Type fixtureType)
        {
            if (fixtureType == null) throw new ArgumentNullException(nameof(fixtureType));

            return new Fixture(Activator.CreateInstance(fixtureType, true), _serviceProvider, _parameters);
        }
    }
}
