/*
 * Hosts the diagnostic service over WCF inside the test process, calls it through a client
 * channel, and checks which fixture methods it runs and how each outcome comes back. Diagnose
 * builds a configuration with one site entry and puts it in a service container, which reaches the
 * host as an extension. It then opens the host on a free local port, sends one Diagnose call, and
 * closes the channel and then the host before returning the result. SampleFixture supplies one
 * method per kind of outcome: a pass, a parameterised check, a thrown exception, recorded steps
 * and plain information. TestsOf pulls the tests of one category out of the result tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using Xunit;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// The diagnostic service as the controller and the agents host it and the admin site calls it:
    /// over net.tcp on 127.0.0.1.
    /// </summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// The fixture type given to the host's configuration provider. Its methods marked as
        /// diagnostic tests are what the service runs, grouped by the Category on each attribute.
        /// </summary>
        public class SampleFixture
        {
            [DiagnosticTest(Category = Categories.Licensing)]
            public void License()
            {
                DiagAssert.That(true, DiagMessage.Create("LicenseValid"), DiagMessage.Create("LicenseInvalid"), DiagMessage.Create("LicenseInfo"));
            }

            /// <summary>
            /// RequireParameters and AreParametersRequired mark this check as needing caller
            /// parameters. The second test expects it to be left out when the call brings none. The
            /// first test passes storeName as main, so the lookup against the site settings finds a
            /// key.
            /// </summary>
            [DiagnosticTest(Category = Categories.Storage | Categories.RequireParameters, AreParametersRequired = true)]
            internal void Store(string storeName, IConfiguration configuration)
            {
                var settings = configuration.Get(ConfigurationSection.Site);
                // Diagnose stores only the key main in the site section, so only that store name
                // produces StoreFound, which the first test expects as Healthy.
                DiagAssert.That(settings.ContainsKey(storeName), DiagMessage.Create("StoreFound", storeName), DiagMessage.Create("StoreMissing", storeName), DiagMessage.Create("StoreInfo"));
            }

            [DiagnosticTest(Category = Categories.Storage)]
            public void Broken()
            {
                // The exception does not end the run: the first test finds it reported as an Error
                // test whose detail holds this exception and its message.
                throw new InvalidOperationException("broken check");
            }

            [DiagnosticTest(Category = Categories.Storage)]
            public void Recorded()
            {
                // Both steps below are collected under this one recorded block rather than
                // reported as separate checks.
                using (DiagAssert.Record(DiagMessage.Create("Steps"), DiagMessage.Create("StepsInfo")))
                {
                    DiagAssert.RecordThat(() => true, DiagMessage.Create("Step1"), DiagMessage.Create("Step1Info"));
                    DiagAssert.RecordThat(() => false, DiagMessage.Create("Step2Failed"), DiagMessage.Create("Step2Info"));
                }
            }

            [DiagnosticTest(Category = Categories.Trace)]
            public void NotAsked()
            {
                // Trace is never asked for in the first test, so this method must not show up
                // there. When no categories are given it runs and yields exactly one test.
                DiagAssert.Information(DiagMessage.Create("Trace"), DiagMessage.Create("TraceInfo"));
            }
        }

        /// <summary>
        /// Carries the test's service container into the host's extensions, which is how the
        /// configuration stored in it reaches the host.
        /// </summary>
        private sealed class HostServices : ServiceProviderHostExtension
        {
            public HostServices(IServiceProvider provider) : base(provider)
            {
            }
        }

        private static DiagnosticResult Diagnose(ICollection<Categories> categories, IDictionary<string, string> parameters)
        {
            var configuration = new MemoryConfiguration();
            configuration.Set(ConfigurationSection.Site, new Dictionary<string, string> { { "main", "1" } });
            var services = new ServiceContainer();
            services.Insert<IConfiguration>(configuration);

            // net.tcp without NetTcpBinding's transaction-flow element: on Mono that element leaves an
            // open ambient transaction on the thread that opens the host.
            var binding = new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement());
            // A port found free at call time gives every Diagnose call its own endpoint.
            var address = new Uri("net.tcp://127.0.0.1:" + CoreTestHelpers.FreePort() + "/Diagnostics");
            var host = new DiagnosticServiceHost(new ConfigurationProvider(typeof(SampleFixture)));
            host.Extensions.Add(new HostServices(services));
            host.AddServiceEndpoint(typeof(IDiagnosticService), binding, address);
            TestThreads.Run(host.Open);
            try
            {
                // The client uses the same binding and address as the endpoint, so both sides
                // speak binary over TCP.
                var channel = ServiceChannelFactory<IDiagnosticServiceChannel>.Create(binding, new EndpointAddress(address));
                try
                {
                    // Returning inside the try still runs both finally blocks, so the channel
                    // closes before the host does.
                    return channel.Diagnose(categories, parameters);
                }
                finally
                {
                    channel.Close();
                }
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>
        /// Category entries are matched by message key against the enum's ToString, so
        /// Categories.Storage matches a key of Storage. A category with no entry gives an empty
        /// array, not an error.
        /// </summary>
        private static DiagnosticTest[] TestsOf(DiagnosticResult result, Categories category)
        {
            return result.Items.OfType<DiagnosticCategory>()
                .Where(x => x.Name.MessageKey == category.ToString())
                .SelectMany(x => x.Items).Cast<DiagnosticTest>().ToArray();
        }

        [Fact]
        public void DiagnosticServiceRunsTheTestsOfTheAskedCategoriesOverWcf()
        {
            // Asks for two of the three categories and supplies storeName, so the parameterised
            // Store check runs against the main site entry.
            var result = Diagnose(new[] { Categories.Licensing, Categories.Storage }, new Dictionary<string, string> { { "storeName", "main" } });

            Assert.True(result.IsCompleted);
            var license = Assert.Single(TestsOf(result, Categories.Licensing));
            Assert.Equal(DiagnosticTestStatus.Healthy, license.Status);
            Assert.Equal("LicenseValid", license.Description.MessageKey);

            var storage = TestsOf(result, Categories.Storage);
            Assert.Contains(storage, x => x.Status == DiagnosticTestStatus.Healthy && x.Description.MessageKey == "StoreFound" && (string)x.Description.Data[0] == "main");
            var broken = Assert.Single(storage, x => x.Status == DiagnosticTestStatus.Error && x.Detail.Exception != null);
            Assert.Equal("broken check", broken.Detail.Exception.Message);
            // A failed step inside a recorded block makes the block an error with its message.
            Assert.Contains(storage, x => x.Status == DiagnosticTestStatus.Error && x.Description.MessageKey == "Step2Failed");
            Assert.Empty(TestsOf(result, Categories.Trace));
        }

        [Fact]
        public void TestsNeedingParametersAreSkippedWithoutThemAndNoCategoryMeansAll()
        {
            // Null categories and null parameters: every category comes back, but the
            // parameterised Store check is dropped, so no storage test has a message key starting
            // with Store.
            var result = Diagnose(null, null);

            Assert.Single(TestsOf(result, Categories.Licensing));
            Assert.Single(TestsOf(result, Categories.Trace));
            Assert.DoesNotContain(TestsOf(result, Categories.Storage), x => x.Description.MessageKey.StartsWith("Store"));
        }
    }
}
