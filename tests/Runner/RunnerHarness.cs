using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Akka.Actor;
using Akka.Configuration;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Runners;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Storage;
using TeslaNb.Facade;
using TeslaNb.Facade.State;

namespace QuaveRen.Tests.Runner
{
    /// <summary>
    /// The runner as its host wires it (RunnerServiceExtension), with the controller's services
    /// played by the test: a local file cache, configuration, auditing, a licence manager that
    /// activates the runner and the storage REST API (StorageServer) the executors read documents
    /// from. Work goes through RunnerFactory and the task runner actor, as from a TeslaNb worker.
    /// </summary>
    internal sealed class RunnerHarness
    {
        private static readonly Lazy<RunnerHarness> Shared = new Lazy<RunnerHarness>(() => new RunnerHarness());

        private RunnerHarness()
        {
            Configuration = new TestConfiguration();
            Auditing = new TestAuditing();
            Registry = new TestCacheController();
            Cache = new LocalCache(new LocalCacheStorage(), Registry);
            Site = new ServiceContainer();
            Site.Insert<ICache>(Cache);
            Site.Insert<IConfiguration>(Configuration);
            Site.Insert<IAuditingService>(Auditing);
            Site.Insert<ILicenseManager>(new TestLicenseManager());
            Store = new StorageServer();
            Store.AddUser("admin", "secret1", "Administrator");
            AdminToken = Store.Login("admin", "secret1");

            // The executors' sandbox reads its settings from a copy of this process's configuration
            // (as the agent's), here with the address of the store.
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var appSettings = config.Root.Element("appSettings") ?? new XElement("appSettings");
            if (appSettings.Parent == null) config.Root.Add(appSettings);
            appSettings.Add(new XElement("add", new XAttribute("key", "StoreEndpoint"), new XAttribute("value", Store.Endpoint)));
            var prototype = Path.Combine(Store.Directory, "runner.config");
            config.Save(prototype);
            ExecutorPool.Initialize(new CacheCrossAppDomainProxy(new TestCacheProvider(), Cache),
                RunnerServiceExtension.CreateSanboxConfigFile(new FileInfo(prototype)));
            // A local system: the tests' config may hold the controller's remote one.
            System = ActorSystem.Create("runner-tests", ConfigurationFactory.ParseString("akka.actor.provider = local"));
        }

        public static RunnerHarness Instance => Shared.Value;

        public ServiceContainer Site { get; }

        public LocalCache Cache { get; }

        /// <summary>The keys the runner registered with the controller, with their expiration.</summary>
        public TestCacheController Registry { get; }

        public TestConfiguration Configuration { get; }

        public TestAuditing Auditing { get; }

        public ActorSystem System { get; }

        public StorageServer Store { get; }

        public string AdminToken { get; }

        /// <summary>Adds a document to the store as the administrator and gives its id.</summary>
        public string Add<T>(T document)
        {
            using (var session = Store.Box.Store.OpenSession(global::TeslaDb.Common.Users.LocalAdmin))
            {
                var id = session.GetCollection<T>().Add(document);
                session.ApplyChanges();
                return (string)id;
            }
        }

        /// <summary>
        /// Runs the task as a worker's work item and gives the result the runner sends back.
        /// </summary>
        public ITaskResult Run(ITaskDefinition task, ITaskPolicy policy = null)
        {
            var work = new WorkDefinition(Guid.NewGuid(), task, policy, Guid.NewGuid().ToString(), AdminToken);
            var runner = System.ActorOf(RunnerFactory.Create(Site, work));
            try
            {
                // A failure the runner sends back (Status.Failure) faults the Ask with its cause.
                var reply = runner.Ask(new Work(ObjectId.NewId(), work, WorkPriority.Normal), TimeSpan.FromMinutes(2));
                try
                {
                    return ((TeslaNb.Facade.Messages.WorkComplete)reply.Result).Result;
                }
                catch (AggregateException e)
                {
                    global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            finally
            {
                System.Stop(runner);
            }
        }

        /// <summary>
        /// The text of a rendered resource, from its address ("name.ext?Salt=..&amp;Name=name.ext"):
        /// the runner caches it under "salt\name".
        /// </summary>
        public string ReadResource(string url)
        {
            var query = global::System.Web.HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1));
            return ReadCached(query["Salt"] + "\\" + Path.GetFileNameWithoutExtension(query["Name"]));
        }

        /// <summary>The text the runner cached under the key.</summary>
        public string ReadCached(string key)
        {
            var value = Cache.Get(key);
            using (var reader = new StreamReader(value.Value))
            {
                return reader.ReadToEnd();
            }
        }
    }

    internal sealed class TestConfiguration : MarshalByRefObject, IConfiguration
    {
        private readonly Dictionary<ConfigurationSection, IDictionary<string, string>> _sections = new Dictionary<ConfigurationSection, IDictionary<string, string>>();

        public IDictionary<string, string> Get(ConfigurationSection section)
        {
            IDictionary<string, string> settings;
            return _sections.TryGetValue(section, out settings) ? new Dictionary<string, string>(settings) : new Dictionary<string, string>();
        }

        public void Set(ConfigurationSection section, IDictionary<string, string> settings)
        {
            _sections[section] = new Dictionary<string, string>(settings);
        }

        public override object InitializeLifetimeService() => null;
    }

    internal sealed class TestAuditing : MarshalByRefObject, IAuditingService
    {
        public List<AuditRecord> Records { get; } = new List<AuditRecord>();

        public void Log(AuditRecord auditRecord)
        {
            lock (Records)
            {
                Records.Add(auditRecord);
            }
        }

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The controller's cache registry: the keys this agent holds.</summary>
    internal sealed class TestCacheController : ICacheController
    {
        public Dictionary<string, IExpiration> Keys { get; } = new Dictionary<string, IExpiration>();

        public void Register(string key, CacheItemPriority priority, IExpiration expiration, ICache cache)
        {
            lock (Keys) Keys[key] = expiration;
        }

        public void Unregister(string key, ICache cache)
        {
            lock (Keys) Keys.Remove(key);
        }
    }

    /// <summary>No other agent holds anything.</summary>
    internal sealed class TestCacheProvider : ICacheProvider
    {
        public ICache Lookup(string key) => null;
    }

    /// <summary>The test's licence manager: the runner agent is activated.</summary>
    internal sealed class TestLicenseManager : ILicenseManager
    {
        public LicenseStatus GetLicenseStatus(Guid subjectId) => LicenseStatus.Activated;

        public IEnumerable<LicenseInfo> GetLicenses() => throw new NotSupportedException();
        public string GetActivationKey(string serialKey) => throw new NotSupportedException();
        public void AddLicense(string serialKey, string activationKey, string licenseKey) => throw new NotSupportedException();
        public void RemoveLicense(string serialKey) => throw new NotSupportedException();
        public void Activate(Guid subjectId) => throw new NotSupportedException();
        public void Deactivate(Guid subjectId) => throw new NotSupportedException();
        public LicenseInfo GetLicenseInfo(Guid subjectId) => throw new NotSupportedException();
    }
}
