/*
 * Tests the controller's remote jobs against the one running server held by ControllerFixture.
 * Each test issues calls through ControllerFixture.Call and checks the outcome with further calls,
 * with direct reads of the journal tables, or with the REST and UDP discovery ports. All tests
 * share that server and its service container. A test that stops the server, swaps a service or
 * registers an agent for a side check therefore undoes it in a finally block, so later tests still
 * see the default state. Private helpers build the policies, journal entries and agent
 * registrations the tests send. CountingLicenseManager wraps the container's licence manager to
 * observe when the controller's licence is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using Xunit;
using Contract = QuaveRen.Server.Remoting.Controller;
using JournalEntryStatusQuery = QuaveRen.Server.Remoting.Controller.JournalEntryStatusQuery;

namespace QuaveRen.Tests.Controller
{
    using Server = QuaveRen.Server;

    /// <summary>
    /// The jobs of the controller, tried against the started report server through a WCF client of
    /// the controller service (and of its diagnostics service).
    /// </summary>
    [Collection("Controller")]
    public class ControllerJobs
    {
        /// <summary>
        /// WS-Addressing endpoint reference that test agents register as their runner metadata
        /// endpoint. LookupCache is expected to return this exact string as the metadata of the
        /// agent that registered a cache.
        /// </summary>
        private const string RunnerMex = "<EndpointReference xmlns=\"http://www.w3.org/2005/08/addressing\"><Address>net.tcp://localhost:15050/RunnerService/mex</Address></EndpointReference>";

        private readonly ControllerFixture _fixture;

        /// <summary>
        /// xUnit passes in the shared fixture, so every test here reads the same server and
        /// container through it.
        /// </summary>
        public ControllerJobs(ControllerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartAndStop_OpensAndClosesTheHosts_AndDiscoveryAnswersWithTheMetadataAddress()
        {
            var server = _fixture.Server;
            Assert.NotNull(server.Store);
            Assert.Equal(CommunicationState.Opened, server.DiagnosticsHost.State);
            // RestAnswers counts any HTTP reply, including error statuses, as the REST server
            // being up.
            Assert.True(RestAnswers());
            // With no licence installed, the controller reports its own status as Invalid rather
            // than faulting.
            Assert.Equal(LicenseStatus.Invalid, ControllerFixture.Call(x => x.GetLicenseStatus(SubjectFactory.GetControllerId())));
            Assert.Equal(ControllerFixture.MexAddress, Discover());

            // Stop is expected to drop the storage box, REST server and diagnostics host to null.
            // The finally block restarts the server even if an assertion fails, because the rest
            // of the collection needs it running.
            server.Stop();
            try
            {
                Assert.Null(server.StorageBox);
                Assert.Null(server.RestApiServer);
                Assert.Null(server.DiagnosticsHost);
                Assert.False(RestAnswers());
                // With the hosts closed, a controller call must fail at the transport, whatever
                // the exception type.
                Assert.ThrowsAny<Exception>(() => ControllerFixture.Call(x => x.GetLicenses()));
                Assert.Null(Discover());
            }
            finally
            {
                server.Start();
            }
            // After the restart, discovery must name the metadata address again, which shows the
            // UDP listener is reopened and not only the service hosts.
            Assert.Equal(ControllerFixture.MexAddress, Discover());
        }

        [Fact]
        public void Security_CreatesValidatesAndDisposesTokens_FiltersRoles_AndDescribesTheUser()
        {
            // Seeds the user directly in the store as the local admin, with a hashed password and
            // the single role Sales, so token creation has an account to check against.
            using (var session = _fixture.Server.Store.OpenSession(Users.LocalAdmin))
            {
                session.GetCollection<User>().Add(new User { Name = "jobs-user", Email = "jobs@example.com", Password = DefaultSecurityProvider.HashPassword("secret"), Roles = new[] { "Sales" } });
                session.ApplyChanges();
            }

            // A wrong password yields a null token instead of a fault, so the failure is asserted
            // as null.
            Assert.Null(ControllerFixture.Call(x => x.CreateToken("jobs-user", "wrong", null)));
            var token = ControllerFixture.Call(x => x.CreateToken("jobs-user", "secret", null));
            Assert.True(ControllerFixture.Call(x => x.ValidateToken(token)));

            // Sends Sales and Finance in serialized form. Only the roles the token's user holds
            // are expected back, which here is Sales alone.
            var roles = ControllerFixture.Call(x => x.FilterRoles(token, new IRole[] { new QuaveRen.Server.Security.Domain.Role("Sales"), new QuaveRen.Server.Security.Domain.Role("Finance") }.SerializeRoles()));
            Assert.Equal(new[] { "Sales" }, roles.DeserializeRoles().Select(r => r.Name));
            Assert.Equal("jobs@example.com", ControllerFixture.Call(x => x.GetUserDescription(token)).Email);
            Assert.NotNull(ControllerFixture.Call(x => x.GetUserContext(token)));

            // Once DisposeToken has run, the same token no longer validates.
            ControllerFixture.Call(x => x.DisposeToken(token));
            Assert.False(ControllerFixture.Call(x => x.ValidateToken(token)));
        }

        [Fact]
        public void Schedules_InsertSelectUpdateAndDeletePolicies()
        {
            var admin = Users.LocalAdmin.Name;
            // A null schedule means the policy never falls due, so this test only exercises
            // storage and not the scheduler.
            var policy = NewPolicy("jobs-policy", schedule: null);
            var id = ControllerFixture.Call(x => x.InsertPolicy(admin, policy));

            var stored = SelectPolicy(id);
            Assert.Equal("jobs-policy", stored.Name);
            Assert.Equal("TC", stored.JournalEntry.AccessionCode);

            stored.Name = "jobs-policy-renamed";
            ControllerFixture.Call(x => x.UpdatePolicy(admin, stored));
            Assert.Equal("jobs-policy-renamed", SelectPolicy(id).Name);

            // After deletion, SelectPolicy yields null rather than a fault for the unknown id.
            ControllerFixture.Call(x => x.DeletePolicy(admin, id));
            Assert.Null(SelectPolicy(id));
        }

        [Fact]
        public void Schedules_ADuePolicyIsRefusedWithoutLicence_AndBecomesAJobBehindTheLicenceCheck()
        {
            var container = _fixture.Container;
            // Keeps the container's own licence manager so the finally block can put it back.
            var licenseManager = container.Get<ILicenseManager>();
            var checks = new CountingLicenseManager(licenseManager);
            // T is inferred as ILicenseManager from the type argument, so the counting wrapper
            // takes the slot the scheduler resolves.
            Replace<ILicenseManager>(container, checks);
            try
            {
                // The policy falls due about a second later. While unlicensed, the scheduler must
                // ask about the controller's licence (counted by the wrapper) and must not create
                // a job. The shorter wait given to Eventually bounds how long the test waits for
                // no job to appear.
                var refused = ScheduleNow("jobs-unlicensed");
                Assert.True(ControllerFixture.Eventually(() => checks.ControllerChecks > 0));
                Assert.False(ControllerFixture.Eventually(() => HasJob(refused), 2000));

                // With FullLicenseManager in place, a second due policy is expected to turn into a
                // journal job.
                Replace<ILicenseManager>(container, new FullLicenseManager());
                var licensed = ScheduleNow("jobs-licensed");
                Assert.True(ControllerFixture.Eventually(() => HasJob(licensed)));
            }
            finally
            {
                // Restores the original manager so other tests keep seeing the controller as
                // unlicensed.
                Replace(container, licenseManager);
            }
        }

        [Fact]
        public void Journal_InsertsSelectsUpdatesAndDeletesEntries_AndTakesAJobOnce()
        {
            // A fresh document id per run keeps this entry from merging with entries left by
            // earlier runs.
            var entry = NewEntry("journal-" + Guid.NewGuid().ToString("N"));
            var first = ControllerFixture.Call(x => x.InsertJournalEntry(entry));
            // The entry is inserted twice with AllowReuseEntry. The test expects two entry ids
            // that share one accession code and one job row, so the second insert reuses the job
            // rather than duplicating it.
            var second = ControllerFixture.Call(x => x.InsertJournalEntry(entry));
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(first.AccessionCode, second.AccessionCode);
            using (var journal = new JournalDataContext())
            {
                Assert.Equal(1, journal.Jobs.Count(x => x.AccessionCode == first.AccessionCode));
            }
            Assert.NotNull(Status(first.Id));

            // Giving the entry the first id makes UpdateJournalEntry target that entry. The update
            // is expected to mark it AbortedCancelled.
            entry.Id = first.Id;
            var updated = ControllerFixture.Call(x => x.UpdateJournalEntry(entry));
            Assert.Equal(Server.Journal.JournalEntryStatus.AbortedCancelled, Status(first.Id));

            // Deleting the updated entry leaves it queryable with status AbortedCancelled instead
            // of removing it.
            ControllerFixture.Call(x => x.DeleteJournalEntry(updated));
            Assert.Equal(Server.Journal.JournalEntryStatus.AbortedCancelled, Status(updated.Id));
        }

        [Fact]
        public void Data_AChainWhoseSaveFailsLeavesTheSourceUsable()
        {
            // Maps the Configuration type to the Configurations table for this standalone data
            // source, apart from the server's own store.
            var source = new DataSource<ControllerDataContext>(new Dictionary<Type, string> { { typeof(Server.Controller.Data.Configuration), "Configurations" } });
            // Two rows with the same section value, 200, so inserting both in one chain is
            // expected to throw.
            var twice = new[] { new Server.Controller.Data.Configuration { ConfigurationSection = 200, Settings = "" }, new Server.Controller.Data.Configuration { ConfigurationSection = 200, Settings = "" } };
            Assert.ThrowsAny<Exception>(() => source.Chain(x => x.Insert(twice)));
            // A count of 0 afterwards shows that no row from the failed chain was kept and that
            // the source still answers queries.
            Assert.Equal(0, source.Query<Server.Controller.Data.Configuration, int>(x => x.Count(c => c.ConfigurationSection == 200)));
        }

        [Fact]
        public void Agents_RegisterNotifyQueryAndUnregister()
        {
            // Register returns the controller-assigned id as a string, so it is parsed back into a
            // Guid for state lookups.
            var registration = Register("jobs-agent-host");
            var id = Guid.Parse(registration.Id);
            // A newly registered agent appears with the Installed status it registered with.
            Assert.Contains(ControllerFixture.Call(x => x.QueryAgentStates()), s => s.Id == id && s.Status == AgentStatus.Installed);

            ControllerFixture.Call(x => x.Notify(new AgentState(id, AgentStatus.Ready)));
            var state = ControllerFixture.Call(x => x.QueryAgentStates()).Single(s => s.Id == id);
            Assert.Equal(AgentStatus.Ready, state.Status);
            // The state keeps the AgentHost property sent at registration, and the controller adds
            // LicenseStatus, here Invalid.
            Assert.Equal("jobs-agent-host", state["AgentHost"]);
            Assert.Equal("Invalid", state["LicenseStatus"]);

            // After Unregister the agent leaves the state list. Any further Notify is refused with
            // an AgentIsNotRegisteredFault rather than re-adding the agent.
            ControllerFixture.Call(x => x.Unregister(registration, new AgentState(id, AgentStatus.Uninstalled)));
            Assert.DoesNotContain(ControllerFixture.Call(x => x.QueryAgentStates()), s => s.Id == id);
            Assert.Throws<FaultException<AgentIsNotRegisteredFault>>(() => ControllerFixture.Call(x => x.Notify(new AgentState(id, AgentStatus.Ready))));
        }

        [Fact]
        public void CacheRegistry_RegistersLooksUpAndUnregisters_AndConfigurationKeepsASection()
        {
            // Registers an agent and notifies it Ready before any cache is placed on it.
            var registration = Register("jobs-cache-host");
            var agent = new AgentCache { Id = Guid.Parse(registration.Id) };
            ControllerFixture.Call(x => x.Notify(new AgentState(agent.Id, AgentStatus.Ready)));
            var key = "jobs-cache-" + Guid.NewGuid().ToString("N");
            ControllerFixture.Call(x => x.RegisterCache(key, Server.Caching.CacheItemPriority.Default, new Server.Remoting.Runner.AbsoluteExpiration { Value = DateTime.Now.AddHours(1) }, agent));
            var found = ControllerFixture.Call(x => x.LookupCache(key));
            // The lookup answers with the runner metadata of the agent that holds the cache. A
            // null NonExistentKey marks a hit.
            Assert.Equal(RunnerMex, found.MetaData);
            Assert.Null(found.NonExistentKey);

            ControllerFixture.Call(x => x.UnregisterCache(key, agent));
            // After unregistering, the lookup does not fault. It names the missing key in
            // NonExistentKey instead.
            Assert.Equal(key, ControllerFixture.Call(x => x.LookupCache(key)).NonExistentKey);

            var settings = new Dictionary<string, string> { { "Host", "127.0.0.1" }, { "Port", "2525" } };
            // The SMTP section round-trips through the controller's configuration unchanged,
            // compared as a whole dictionary.
            ControllerFixture.Call(x => x.SetConfiguration(ConfigurationSection.Smtp, settings));
            Assert.Equal(settings, ControllerFixture.Call(x => x.GetConfiguration(ConfigurationSection.Smtp)));
        }

        [Fact]
        public void AgentClients_AnAgentsHttpMetadataIsAskedForWithoutLeavingATransactionOnTheThread()
        {
            // This agent's runner metadata endpoint uses HTTP instead of net.tcp, which sends the
            // client factory down its HTTP metadata path.
            var registration = Register("jobs-http-agent", "<EndpointReference xmlns=\"http://www.w3.org/2005/08/addressing\"><Address>http://localhost:1/RunnerService/mex</Address></EndpointReference>");
            // Starts true so the assertion fails if the body never reaches the line that clears
            // it.
            var left = true;
            try
            {
                TestThreads.Run(() =>
                {
                    // The client is created and Transaction.Current is read inside the same
                    // TestThreads.Run body, so any ambient transaction the factory left behind is
                    // seen.
                    _fixture.Container.Get<IAgentClientFactory>().Create<Server.Remoting.Runner.IRunnerServiceChannel>(Guid.Parse(registration.Id));
                    left = System.Transactions.Transaction.Current != null;
                });
            }
            finally
            {
                // Unregisters in finally so this agent does not linger in QueryAgentStates for
                // other tests.
                ControllerFixture.Call(x => x.Unregister(registration, new AgentState(Guid.Parse(registration.Id), AgentStatus.Uninstalled)));
            }
            Assert.False(left);
        }

        [Fact]
        public void Licences_TheStatusIsUnlicensed_AddingAKeyAndActivatingAreRefused()
        {
            var controller = SubjectFactory.GetControllerId();
            // A 24-character serial used for every refused licence operation below.
            const string serial = "123456789012345678901234";
            Assert.Equal(LicenseStatus.Invalid, ControllerFixture.Call(x => x.GetLicenseStatus(controller)));
            Assert.Empty(ControllerFixture.Call(x => x.GetLicenses()));

            // Both the key add and the activation-key request must come back as service faults.
            Assert.ThrowsAny<FaultException>(() => ControllerFixture.Call(x => x.AddLicense(serial, "000000000000000000000000", "0000000000000000000000000000")));
            Assert.ThrowsAny<FaultException>(() => ControllerFixture.Call(x => x.GetActivationKey(serial)));
            // The in-process Activate on the server throws LicensingException instead.
            Assert.Throws<LicensingException>(() => _fixture.Server.Activate(serial));
            // Activating the controller through the service does not fault, yet the status stays
            // Invalid.
            ControllerFixture.Call(x => x.Activate(controller));
            Assert.Equal(LicenseStatus.Invalid, ControllerFixture.Call(x => x.GetLicenseStatus(controller)));
        }

        [Fact]
        public void Diagnostics_RunTheControllerAndStorageFixtures()
        {
            // Opens a separate channel to the diagnostics endpoint. The finally block aborts it
            // unconditionally rather than closing it.
            var channel = ServiceChannelFactory<IDiagnosticServiceChannel>.Create(ControllerFixture.Binding(), new EndpointAddress(ControllerFixture.DiagnosticsAddress));
            try
            {
                // Diagnose returns nested categories, so Tests flattens them before the message
                // keys are collected.
                var keys = Tests(channel.Diagnose(null, new Dictionary<string, string>()).Items)
                    .Select(x => x.Description.MessageKey).ToArray();
                // The controller's licence check (refused) and the storage's availability check.
                Assert.Contains("Diag_NotLicensed", keys);
                Assert.Contains("Diag_StorageIsAvailable", keys);
            }
            finally
            {
                channel.Abort();
            }
        }

        /// <summary>
        /// Walks categories recursively and yields their DiagnosticTest leaves. An item that is
        /// neither a category nor a test becomes null and is filtered out.
        /// </summary>
        private static IEnumerable<DiagnosticTest> Tests(IEnumerable<DiagnosticItem> items)
        {
            return items.SelectMany(x => x is DiagnosticCategory category ? Tests(category.Items) : new[] { x as DiagnosticTest })
                .Where(x => x != null);
        }

        private bool RestAnswers()
        {
            try
            {
                // A successful response means the port answered, and the using block disposes it
                // at once.
                using (var response = WebRequest.Create("http://127.0.0.1:" + _fixture.RestPort + "/").GetResponse())
                {
                    return true;
                }
            }
            catch (WebException e)
            {
                // An error status still carries a response, so the server counts as up. A
                // WebException without a response means nothing answered.
                return e.Response != null;
            }
        }

        private static void Replace<T>(Server.Servicing.IServiceContainer container, T service) where T : class
        {
            // Removes the current registration of T before inserting the new service, so the
            // container holds only the replacement.
            container.Remove<T>();
            container.Insert(service);
        }

        /// <summary>
        /// Asks each discovery port of 127.0.0.1 for the controller's metadata address; null when
        /// no answer names this server's (other controllers on this machine may hold a port).
        /// </summary>
        private static string Discover()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Each probe waits one second for a reply. A silent port raises SocketException,
                // which is swallowed before moving on to the next port.
                udp.Client.ReceiveTimeout = 1000;
                foreach (var port in new[] { 7923, 26637, 57323 })
                {
                    // Sends a one-byte probe to each listed port in turn.
                    udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var reply = udp.Receive(ref from);
                        // Reads the reply as a WS-Addressing 1.0 endpoint address. Replies naming
                        // another address are ignored, so another controller on the machine cannot
                        // satisfy the check.
                        var address = ((EndpointAddress10)new DataContractSerializer(typeof(EndpointAddress10)).ReadObject(new MemoryStream(reply))).ToEndpointAddress().Uri.AbsoluteUri;
                        if (address == ControllerFixture.MexAddress)
                        {
                            return address;
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
                return null;
            }
        }

        private static Contract.Policy NewPolicy(string name, Contract.Schedule schedule)
        {
            // The single task tests a connection to an in-memory SQLite database. Its properties
            // are serialized into a Contract.Task with accession code TC and an empty id.
            var task = new TestConnectionTask { DataProvider = "SQLITE", ConnectionString = "Data Source=:memory:" };
            return new Contract.Policy
            {
                Name = name,
                TargetId = string.Empty,
                CreatedBy = Users.LocalAdmin.Name,
                ModifiedBy = Users.LocalAdmin.Name,
                CreationDate = DateTime.Now,
                ModifiedDate = DateTime.Now,
                PolicyType = PolicyType.ScheduledPolicy,
                Schedule = schedule,
                JournalEntry = new JournalEntryTemplate
                {
                    AccessionCode = "TC",
                    Priority = Server.Journal.JournalEntryPriority.Normal,
                    Job = new Contract.Job { Tasks = new[] { new Contract.Task(Guid.Empty, "TC", task.GetProperties(), string.Empty) } }
                }
            };
        }

        private static Contract.Policy SelectPolicy(Guid id)
        {
            // Queries by id alone and casts the result to the single-instance form. Instance is
            // null once the policy has been deleted.
            var result = ControllerFixture.Call(x => x.SelectPolicies(Users.LocalAdmin.Name, new Contract.PolicyInstanceQuery { Id = id }));
            return ((PolicyInstanceQueryResult)result).Instance;
        }

        /// <summary>
        /// Inserts a policy whose schedule falls due in a second, once; returns the accession code
        /// its jobs get.
        /// </summary>
        private static string ScheduleNow(string name)
        {
            // An enabled schedule whose only start date is a second away, with every recurrence
            // and exception list empty, so it falls due once.
            var schedule = new Contract.Schedule
            {
                Enabled = true,
                RecurrenceSet = new Contract.RecurrenceSet
                {
                    StartDate = DateTime.Now.AddSeconds(1),
                    RecurrenceDates = new DateTime[0],
                    ExceptionDates = new DateTime[0],
                    RecurrenceRules = new Contract.RecurrenceRule[0],
                    ExceptionRules = new Contract.RecurrenceRule[0]
                }
            };
            var policy = NewPolicy(name, schedule);
            // The template's accession code is set to the name so the resulting job can be traced
            // back to this policy.
            policy.JournalEntry.AccessionCode = name;
            ControllerFixture.Call(x => x.InsertPolicy(Users.LocalAdmin.Name, policy));
            // The scheduler's job is expected under the name plus the suffix -1-schedule; for
            // example, jobs-licensed becomes jobs-licensed-1-schedule.
            return name + "-1-schedule";
        }

        private static bool HasJob(string accessionCode)
        {
            // Reads the job table directly instead of going through the service, so the check does
            // not depend on any licence state.
            using (var journal = new JournalDataContext())
            {
                return journal.Jobs.Any(x => x.AccessionCode == accessionCode);
            }
        }

        private static Contract.JournalEntry NewEntry(string document)
        {
            // Builds a one-task entry around a layout-document task for the given document id.
            var task = new LayoutDocumentTask { Name = "journal", DocumentId = document };
            // AllowReuseEntry lets a repeated insert share a job. A scheduled time an hour ahead
            // keeps the entry from running during the test.
            return new Contract.JournalEntry
            {
                Priority = Server.Journal.JournalEntryPriority.Normal,
                MergePolicy = Server.Journal.MergePolicy.AllowReuseEntry,
                ScheduledTime = DateTime.Now.AddHours(1),
                Job = new Contract.Job { Tasks = new[] { new Contract.Task(Guid.Empty, "TC", task.GetProperties(), string.Empty) } }
            };
        }

        private static object Status(Guid id)
        {
            var result = ControllerFixture.Call(x => x.SelectJournalEntries(new JournalEntryStatusQuery { Id = id }));
            // The query returns a result whose concrete type is not known here, so its Value
            // property is read by reflection. The boxed status is compared with Equals by the
            // caller.
            return result.GetType().GetProperty("Value").GetValue(result);
        }

        private static Contract.AgentRegistration Register(string host, string runnerMex = RunnerMex)
        {
            // Sends Guid.Empty as the id, and the controller assigns the real id in the returned
            // registration.
            var state = new AgentState(Guid.Empty, AgentStatus.Installed);
            state["AgentHost"] = host;
            // Reports the server assembly's own version as the agent version.
            state["AgentVersion"] = typeof(QuaveRen.Server.Controller.ReportServer).Assembly.GetName().Version.ToString();
            state["RunnerMexEndpoint"] = runnerMex;
            state["DiagnosticMexEndpoint"] = "<EndpointReference xmlns=\"http://www.w3.org/2005/08/addressing\"><Address>net.tcp://localhost:15051/DiagnosticService/mex</Address></EndpointReference>";
            return ControllerFixture.Call(x => x.Register(state));
        }

        /// <summary>
        /// Passes every question to the program's licence manager and counts those about the controller.
        /// </summary>
        private sealed class CountingLicenseManager : ILicenseManager
        {
            private readonly ILicenseManager _inner;

            public CountingLicenseManager(ILicenseManager inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// A public field so Interlocked can increment it by reference while the test thread
            /// polls it.
            /// </summary>
            public int ControllerChecks;

            public IEnumerable<LicenseInfo> GetLicenses() => _inner.GetLicenses();
            public string GetActivationKey(string serialKey) => _inner.GetActivationKey(serialKey);
            public void AddLicense(string serialKey, string activationKey, string licenseKey) => _inner.AddLicense(serialKey, activationKey, licenseKey);
            public void RemoveLicense(string serialKey) => _inner.RemoveLicense(serialKey);
            public void Activate(Guid subjectId) => _inner.Activate(subjectId);
            public void Deactivate(Guid subjectId) => _inner.Deactivate(subjectId);
            public LicenseStatus GetLicenseStatus(Guid subjectId) => _inner.GetLicenseStatus(subjectId);

            /// <summary>
            /// Counts a lookup only when it is for the controller's id. Every call, counted or not,
            /// still goes to the wrapped manager.
            /// </summary>
            public LicenseInfo GetLicenseInfo(Guid subjectId)
            {
                if (subjectId == SubjectFactory.GetControllerId())
                {
                    System.Threading.Interlocked.Increment(ref ControllerChecks);
                }
                return _inner.GetLicenseInfo(subjectId);
            }
        }
    }

}
