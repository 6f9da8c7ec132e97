/*
 * WCF service that runs the configured diagnostic fixtures and returns their results as a tree of
 * categories and tests. Configuration comes from an injected provider or from the
 * DiagnosticServiceHost serving the call, which opens it once at construction. Errors during setup
 * or in any fixture become Error tests under a Diagnostics category instead of faulting the call,
 * and categories with equal names are merged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [ServiceBehavior(Namespace = "http://schemas.datadynamics.com/quaverenserver", IncludeExceptionDetailInFaults = true)]
    public sealed class DiagnosticService : IDiagnosticService
    {
        private readonly IConfigurationProvider _configurationProvider;
        private readonly Servicing.IServiceProvider _serviceProvider;

        internal const string Diagnostics = "Diagnostics";

        /// <summary>
        /// Used when WCF creates the service from its type: both fields stay null, so configuration
        /// comes from the host and the service provider from the host extension.
        /// </summary>
        public DiagnosticService()
        {
        }

        public DiagnosticService(IConfigurationProvider configurationProvider, Servicing.IServiceProvider serviceProvider = null)
        {
            _configurationProvider = configurationProvider;
            _serviceProvider = serviceProvider;
        }

        private Servicing.IServiceProvider ServiceProvider
        {
            get
            {
                // An injected provider wins; otherwise the ServiceProviderHostExtension on the
                // current host supplies it, and null is returned outside a WCF call or when no
                // extension is registered.
                if (_serviceProvider != null) return _serviceProvider;

                var context = OperationContext.Current;
                if (context == null) return null;
                
                var extension = context.Host.Extensions.Find<Servicing.ServiceProviderHostExtension>();
                return extension != null ? extension.ServiceProvider : null;
            }
        }

        public DiagnosticResult Diagnose(ICollection<Categories> categories, IDictionary<string, string> parameters)
        {
            var items = new List<DiagnosticItem>();
            var exceptions = new List<DiagnosticItem>();

            DiagnosticsConfiguration configuration = null;
            try
            {
                if (_configurationProvider != null)
                {
                    configuration = _configurationProvider.OpenConfiguration();
                }
                else if (OperationContext.Current.Host is DiagnosticServiceHost)
                {
                    configuration = ((DiagnosticServiceHost)OperationContext.Current.Host).DiagnosticsConfiguration;
                }

            }
            catch (Exception e)
            {
                // Any failure while obtaining configuration is reported as a test and leaves
                // configuration null, so no fixture runs.
                exceptions.Add(new DiagnosticTest(DiagnosticTestStatus.Error, DiagMessage.Create("Diag_InitDiagnosticsError"), new Detail(e)));
            }

            if (configuration != null)
            {
                var fixtureFactory = new FixtureFactory(ServiceProvider, parameters);
                categories = categories ?? new Categories[0];
                foreach (FixtureElement fixtureElement in configuration.Fixtures)
                {
                    try
                    {
                        // Each fixture runs in its own try, so a failure while creating or running
                        // one adds an Error test naming its type and the remaining fixtures still
                        // run.
                        Fixture fixture = fixtureFactory.Create(Type.GetType(fixtureElement.Type));
                        items.AddRange(fixture.Run(categories));
                    }
                    catch (Exception e)
                    {
                        exceptions.Add(new DiagnosticTest(DiagnosticTestStatus.Error, DiagMessage.Create("Diag_ExecutingDiagnosticsError", fixtureElement.Type), new Detail(e)));
                    }
                }
            }

            if (exceptions.Count > 0)
            {
                items.Add(new DiagnosticCategory(Diagnostics, exceptions));
            }

            // IsCompleted is false whenever an error test was added above, even though the other
            // results are still returned.
            return new DiagnosticResult(Merge(items))
            {
                IsCompleted = exceptions.Count == 0
            };
        }

        /// <summary>
        /// Folds categories with equal Name messages into one, recursively: top-level tests are
        /// yielded first in their original order, then one category per distinct name. Example:
        /// Network[t1], Disk[t3] and Network[t2] give Network[t1, t2] and Disk[t3]. Items that are
        /// neither tests nor categories are dropped.
        /// </summary>
        private static IEnumerable<DiagnosticItem> Merge(IEnumerable<DiagnosticItem> items)
        {
            var categories = new Dictionary<DiagMessage, List<DiagnosticItem>>();
            foreach (var item in items)
            {
                var category = item as DiagnosticCategory;
                var test = item as DiagnosticTest;
                if (category != null)
                {
                    List<DiagnosticItem> existing;
                    if (!categories.TryGetValue(category.Name, out existing))
                    {
                        existing = new List<DiagnosticItem>();
                        categories.Add(category.Name, existing);
                    }

                    existing.AddRange(category.Items);
                }
                else if (test != null)
                {
                    yield return test;
                }
            }

            foreach (var category in categories)
            {
                // Nested categories are merged the same way; the DiagnosticCategory constructor
                // forces the lazy sequence into an array.
                yield return new DiagnosticCategory(category.Key, Merge(category.Value));
            }
        }
    }

    public class DiagnosticServiceHost : ServiceHost
    {
        private readonly IConfigurationProvider _configurationProvider;
        private readonly DiagnosticsConfiguration _configuration;

        public DiagnosticServiceHost(IConfigurationProvider configurationProvider)
            : base(typeof(DiagnosticService))
        {
            if (configurationProvider == null) throw new ArgumentNullException("configurationProvider");

            _configurationProvider = configurationProvider;
            _configuration = _configurationProvider.OpenConfiguration();
        }

        public DiagnosticsConfiguration DiagnosticsConfiguration
        {
            get { return _configuration; }
        }
    }
}
