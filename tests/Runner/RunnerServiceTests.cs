/*
 * Starts the runner's WCF service on a free local port and calls it the way remote agents and the
 * controller do. The constructor creates a watcher actor, an agent whose state notifier reports to
 * that actor, and a service container holding the agent, then opens the host. The watcher adds
 * each state it receives to a shared list, which the connection test then polls. Dispose closes
 * the host and stops the watcher. Host opening, host closing and every client call go through
 * TestThreads.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Akka.Actor;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Runner;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.TeslaNb;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Core;
using Xunit;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The runner's WCF service on 127.0.0.1 (basicHttp, as the agent's config), called as other
    /// agents and the controller call it: the runner's own remote-cache client and a channel.
    /// </summary>
    public sealed class RunnerServiceTests : IDisposable
    {
        /// <summary>The controller's agent watcher: answers and keeps each state it is told.</summary>
        private sealed class AgentWatcher : ReceiveActor
        {
            public AgentWatcher(List<AgentState> states)
            {
                // The handler runs on the actor system's threads while the test reads the same
                // list, so the add is made under a lock on the list. The "ok" reply goes back to
                // whoever sent the state.
                Receive<AgentState>(state =>
                {
                    lock (states) states.Add(state);
                    Sender.Tell("ok");
                });
            }
        }

        private readonly ServiceHost _host;
        /// <summary>
        /// The host and every client share this one binding. The limit is raised from the basicHttp
        /// default of 65536 bytes so that large cache values still fit in one message.
        /// </summary>
        private readonly BasicHttpBinding _binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
        private readonly EndpointAddress _address;
        private readonly List<AgentState> _states = new List<AgentState>();
        private readonly IActorRef _watcher;

        public RunnerServiceTests()
        {
            var harness = RunnerHarness.Instance;
            _watcher = harness.System.ActorOf(Props.Create(() => new AgentWatcher(_states)));
            // The notifier reaches the watcher through a selection of its path. Each status it
            // reports becomes a new AgentState with a fresh Guid.
            var notifier = new AgentStateNotifier(harness.System.ActorSelection(_watcher.Path), status => new AgentState(Guid.NewGuid(), status));
            var services = new ServiceContainer(harness.Site);
            // The agent registered as IAgent carries the notifier, so the states it reports reach
            // the watcher.
            services.Insert<IAgent>(new Agent(new StateProvider(null), notifier));

            _address = new EndpointAddress("http://127.0.0.1:" + CoreTestHelpers.FreePort() + "/RunnerService");
            _host = new ServiceHost(typeof(RunnerServiceImpl));
            _host.AddServiceEndpoint(typeof(IRunnerService), _binding, _address.Uri);
            // The extension is added before the host is opened, so the container is already
            // attached when the first call arrives.
            _host.Extensions.Add(new ServiceContainerHostExtension(services));
            TestThreads.Run(_host.Open);
        }

        public void Dispose()
        {
            TestThreads.Run(_host.Close);
            RunnerHarness.Instance.System.Stop(_watcher);
        }

        private static string Text(ICacheValue value)
        {
            // Disposing the reader also closes the value's stream.
            using (var reader = new StreamReader(value.Value)) return reader.ReadToEnd();
        }

        /// <summary>
        /// Mono's WCF can leave an ambient transaction on the thread that opens hosts and
        /// channels: the calls run on a thread of their own.
        /// </summary>
        [Fact]
        public void CacheIsServedOverWcf() => TestThreads.Run(() =>
        {
            // A fresh key per run keeps this entry apart from anything else in the shared harness
            // registry.
            var key = "wcf-" + Guid.NewGuid().ToString("N");
            using (var remote = new RemoteCache(_binding, _address, "no-such-key"))
            {
                remote.Insert(key, CacheItemPriority.Normal, new Expiration(null, TimeSpan.FromMinutes(10)),
                    new CacheValueStream("text/plain", Encoding.UTF8.GetBytes("hello runner cache")));

                // The 10-minute sliding expiration sent over the wire is read back from the
                // registry itself, not through the service.
                Assert.Equal(TimeSpan.FromMinutes(10), RunnerHarness.Instance.Registry.Keys[key].Sliding);
                Assert.Equal("hello runner cache", Text(remote.Get(key)));
                // Offset 6 and length 6 of "hello runner cache" skip "hello " and return "runner".
                // The MIME type still travels with a range as metadata.
                var range = remote.Get(key, 6, 6);
                Assert.Equal("runner", Text(range));
                Assert.Equal("text/plain", range.MetaData["MimeType"]);

                var absolute = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                remote.ResetExpiration(key, CacheItemPriority.High, new Expiration(absolute, null));
                // The stored value is converted to UTC before the comparison, so the check holds
                // whichever DateTimeKind the registry keeps.
                Assert.Equal(absolute, RunnerHarness.Instance.Registry.Keys[key].Absolute.ToUniversalTime());
                Assert.Equal("hello runner cache", Text(remote.Get(key)));

                remote.Remove(key);
                // After Remove the registry no longer has the key. A Get then answers null, just
                // as it does for a key that was never stored.
                Assert.False(RunnerHarness.Instance.Registry.Keys.ContainsKey(key));
                Assert.Null(remote.Get(key));
                Assert.Null(remote.Get("no-such-key"));
            }
        });

        [Fact]
        public void CheckConnectionReportsTheAgentWorking()
        {
            TestThreads.Run(() =>
            {
                using (var channel = ServiceChannelFactory<IRunnerServiceChannel>.Create(_binding, _address))
                {
                    channel.CheckConnection();
                }
            });

            // The state reaches the list asynchronously through the actor. The loop waits up to
            // 100 × 100 ms, about 10 s, and ends early once a state has arrived.
            for (var i = 0; i < 100 && _states.Count == 0; i++) Thread.Sleep(100);
            // Exactly one state must have arrived, and it must report Working.
            lock (_states) Assert.Equal(AgentStatus.Working, Assert.Single(_states).Status);
        }
    }
}
