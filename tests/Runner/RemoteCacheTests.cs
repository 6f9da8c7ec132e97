/*
 * Checks that a cache entry held by another agent can be found through the controller and read
 * back. The test hosts a runner service over WCF on a free port and registers it as an agent with
 * the fixture's controller. It marks that agent ready, inserts a value into the harness's local
 * cache and registers the key with the controller under the agent's id. A CacheProviderProxy that
 * talks to the fixture's controller then looks the key up and reads the value through the cache it
 * returns. The finally block unregisters the agent and closes the host even when an assertion
 * fails.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Text;
using QuaveRen.Server;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Core;
using Xunit;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// A result another agent holds, found through the controller's cache registry
    /// (ControllerFixture) and read from that agent's runner service.
    /// </summary>
    [Collection("Controller")]
    public class RemoteCacheTests
    {
        /// <summary>The runner's channels to the controller, here to the fixture's service.</summary>
        private sealed class FixtureControllerFactory : IControllerFactory
        {
            /// <summary>
            /// Each call hands the runner a new client channel from the fixture.
            /// </summary>
            public IControllerServiceChannel Create() => ControllerFixture.Client();
        }

        [Fact]
        public void CacheHeldByAnotherAgentIsLookedUpThroughTheController() => TestThreads.Run(() =>
        {
            var harness = RunnerHarness.Instance;
            // A free port keeps the hosted service from clashing with an address already in use.
            var address = "http://localhost:" + CoreTestHelpers.FreePort() + "/RunnerService";
            var host = new ServiceHost(typeof(RunnerServiceImpl));
            host.AddServiceEndpoint(typeof(IRunnerService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, address);
            // The hosted service gets the harness's service container, so it serves from the same
            // LocalCache the value is inserted into below.
            host.Extensions.Add(new ServiceContainerHostExtension(new ServiceContainer(harness.Site)));
            host.Open();
            // The agent registers with an empty id; the id the controller assigns comes back in
            // the registration and is used for every later call.
            var state = new AgentState(Guid.Empty, AgentStatus.Installed);
            state["AgentVersion"] = typeof(QuaveRen.Server.Controller.ReportServer).Assembly.GetName().Version.ToString();
            // The controller is given the metadata address of the service hosted above.
            state["RunnerMexEndpoint"] = new EndpointAddress(address + "/mex").SerializeToString();
            var registration = ControllerFixture.Call(x => x.Register(state));
            var id = Guid.Parse(registration.Id);
            try
            {
                // The agent is made Ready before its cache entry is registered.
                ControllerFixture.Call(x => x.Notify(new AgentState(id, AgentStatus.Ready)));
                var key = "remote-" + Guid.NewGuid().ToString("N");
                // The value exists only in this process's local cache. Registering it with the
                // controller under the agent's id is what lets the lookup below find it.
                harness.Cache.Insert(key, CacheItemPriority.Normal, new Expiration(null, TimeSpan.FromMinutes(5)), new CacheValueStream("text/plain", Encoding.UTF8.GetBytes("held elsewhere")));
                ControllerFixture.Call(x => x.RegisterCache(key, CacheItemPriority.Normal, new SlidingExpiration { Value = TimeSpan.FromMinutes(5) }, new AgentCache { Id = id }));

                // The proxy asks the controller which agent holds the key, and Get on the returned
                // cache reads the value back from that agent's runner service.
                var remote = new CacheProviderProxy(new FixtureControllerFactory()).Lookup(key);

                using (var reader = new StreamReader(remote.Get(key).Value))
                {
                    Assert.Equal("held elsewhere", reader.ReadToEnd());
                }
            }
            finally
            {
                // Unregistering with an Uninstalled state removes the agent so later controller
                // tests do not see it.
                ControllerFixture.Call(x => x.Unregister(registration, new AgentState(id, AgentStatus.Uninstalled)));
                host.Close();
            }
        });
    }
}
