/*
 * Runs the configured diagnostic fixtures for a call and returns their results as a merged tree.
 * The configuration comes from the injected provider, or otherwise from the DiagnosticServiceHost
 * serving the call. Each listed fixture type is created by a FixtureFactory and run in isolation,
 * and its failure becomes an error test. Setup and fixture errors are gathered under one
 * "Diagnostics" category, and Merge then folds categories with equal names into one.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// The service of diagnostics.
    /// </summary>
    [ServiceBehavior(Namespace = "http://schemas.datadynamics.com/quaverenserver", IncludeExceptionDetailInFaults = true)]
    public sealed class DiagnosticService : IDiagnosticService
    {
        /// <summary>
        /// Passed to DiagnosticCategory's string constructor, which wraps it as a DiagMessage with
        /// no data. It therefore merges with any fixture category whose key is "Diagnostics" and
        /// whose data is empty.
        /// </summary>
        internal const string Diagnostics = "Diagnostics";

        /// <summary>
        /// Null with the parameterless constructor; Diagnose then reads the configuration from the
        /// host.
        /// </summary>
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticService"/>.
        /// </summary>
        public DiagnosticService()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticService"/> with the <paramref name="configurationProvider"/> and <paramref name="serviceProvider"/>.
        /// </summary>
        /// <param name="configurationProvider">The provider of configuration</param>
        /// <param name="serviceProvider">The service provider</param>
        public DiagnosticService(IConfigurationProvider configurationProvider, IServiceProvider serviceProvider = null)
        {
            _configurationProvider = configurationProvider;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolution order is the injected provider, then the host's ServiceProviderHostExtension,
        /// else null, and that null is handed on to FixtureFactory.
        /// </summary>
        private IServiceProvider ServiceProvider
        {
            get
            {
                if (_serviceProvider != null)
                {
                    return _serviceProvider;
                }

                // OperationContext.Current is null outside a service call.
                var current = OperationContext.Current;
                if (current == null)
                {
                    return null;
                }

                var extension = current.Host.Extensions.Find<ServiceProviderHostExtension>();
                if (extension == null)
                {
                    return null;
                }

                return extension.ServiceProvider;
            }
        }

        /// <summary>
        /// Executes using fixtures.
        /// </summary>
        /// <param name="categories">Category for fixtures</param>
        /// <param name="parameters">Parameters that will be passed to factory</param>
        /// <returns>Diagnostic result</returns>
        public DiagnosticResult Diagnose(ICollection<Categories> categories, IDictionary<string, string> parameters)
        {
            var items = new List<DiagnosticItem>();
            var errors = new List<DiagnosticItem>();

            // Stays null when no provider is injected and the host is not a DiagnosticServiceHost.
            // No fixtures then run, and the result is empty with IsCompleted true.
            DiagnosticsConfiguration configuration = null;
            try
            {
                if (_configurationProvider != null)
                {
                    configuration = _configurationProvider.OpenConfiguration();
                }
                else if (OperationContext.Current.Host is DiagnosticServiceHost)
                {
                    // Outside a service call, OperationContext.Current is null and the check above
                    // throws. The catch below records that as Diag_InitDiagnosticsError.
                    configuration = ((DiagnosticServiceHost)OperationContext.Current.Host).DiagnosticsConfiguration;
                }
            }
            catch (System.Exception ex)
            {
                errors.Add(new DiagnosticTest(DiagnosticTestStatus.Error, DiagMessage.Create("Diag_InitDiagnosticsError"), new Detail(ex)));
            }

            if (configuration != null)
            {
                var factory = new FixtureFactory(ServiceProvider, parameters);

                // A null category collection is treated as empty for every fixture.
                categories = (categories ?? new Categories[0]);
                foreach (var fixtureElement in configuration.Fixtures)
                {
                    // The try is per fixture, so a failure in Type.GetType, Create or Run records
                    // an error naming that fixture type and moves on to the next.
                    try
                    {
                        var fixture = factory.Create(Type.GetType(fixtureElement.Type));
                        items.AddRange(fixture.Run(categories));
                    }
                    catch (System.Exception ex)
                    {
                        errors.Add(new DiagnosticTest(DiagnosticTestStatus.Error, DiagMessage.Create("Diag_ExecutingDiagnosticsError", fixtureElement.Type), new Detail(ex)));
                    }
                }
            }

            if (errors.Count > 0)
            {
                items.Add(new DiagnosticCategory(Diagnostics, errors));
            }

            // IsCompleted is false whenever any setup or fixture error was recorded.
            // DiagnosticResult's constructor materializes the lazy Merge sequence.
            return new DiagnosticResult(Merge(items)) { IsCompleted = errors.Count == 0 };
        }

        /// <summary>
        /// Tests are yielded first, in input order, and then one category per distinct name. Items
        /// that are neither tests nor categories are dropped. For example, [A{t1}, t2, A{t3}]
        /// becomes t2, A{t1, t3}.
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
                    List<DiagnosticItem> existItems;
                    // Keys match through DiagMessage.Equals, which requires the same MessageKey
                    // and element-by-element equal Data.
                    if (!categories.TryGetValue(category.Name, out existItems))
                    {
                        existItems = new List<DiagnosticItem>();
                        categories.Add(category.Name, existItems);
                    }

                    existItems.AddRange(category.Items);
                    continue;
                }

                if (test != null)
                {
                    yield return test;
                }
            }

            foreach (var group in categories)
            {
                // Recursing merges nested categories of the same name at every level.
                // DiagnosticCategory's constructor forces the inner sequence with ToArray.
                yield return new DiagnosticCategory(group.Key, Merge(group.Value));
            }
        }
    }
}
