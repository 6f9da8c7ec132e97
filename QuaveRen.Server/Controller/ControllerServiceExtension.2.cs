/*
 * Wires the controller's services into a WCF service host's lifecycle. Attach subscribes to the
 * host's events. On Opening, the controller builds two data sources and the agent, licensing,
 * scheduling, journal, cache and configuration components, and registers them in the service
 * container under their interfaces. Once the host is open, a UDP listener is opened on the
 * metadata exchange endpoint's address, and it is closed again on Closing or Faulted. On Closed,
 * the interface registrations listed there are removed in roughly the reverse of their
 * registration order.
 */
namespace QuaveRen.Server.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Security;
    using QuaveRen.Server.Servicing;
    using Auditing;
    using Configuration;
    using Controller.Configuration;
    using Controller.Data;
    using Controller.Execution;
    using Controller.Licensing;
    using Controller.Licensing.Activation;
    using Controller.Licensing.TrialActivation;
    using Controller.Migration;
    using Controller.Scheduling;
    using Journal;
    using Licensing;
    using Scheduling;
    using Controller.PerformanceCounters;

    /// <summary>
    /// Represents the controller service extension.
    /// </summary>
    public class ControllerServiceExtension : ServiceExtension
    {
        /// <summary>
        /// Created once per extension and never replaced, so the same listener is opened in
        /// OnOpened and closed in OnClosing or OnFaulted.
        /// </summary>
        readonly UdpListener _udpListener;

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerServiceExtension"/> class.
        /// </summary>
        public ControllerServiceExtension()
        {
            _udpListener = new UdpListener();
        }

        /// <summary>
        /// Attaches the service extension.
        /// </summary>
        /// <param name="owner">The service host base.</param>
        public override void Attach(ServiceHostBase owner)
        {
            // The base class is attached before the handlers are hooked, and Detach undoes these
            // steps in the opposite order.
            base.Attach(owner);

            // Because the handlers are only subscribed here, the extension must be attached before
            // the host opens, or OnOpening never runs and nothing is registered.
            owner.Opening += OnOpening;
            owner.Opened += OnOpened;
            owner.Closing += OnClosing;
            owner.Closed += OnClosed;
            owner.Faulted += OnFaulted;
            owner.UnknownMessageReceived += OnUnknownMessageReceived;
        }

        /// <summary>
        /// Detaches the service extension.
        /// </summary>
        /// <param name="owner">The service host base.</param>
        public override void Detach(ServiceHostBase owner)
        {
            owner.Opening -= OnOpening;
            owner.Opened -= OnOpened;
            owner.Closing -= OnClosing;
            owner.Closed -= OnClosed;
            owner.Faulted -= OnFaulted;
            owner.UnknownMessageReceived -= OnUnknownMessageReceived;

            base.Detach(owner);
        }

        void OnOpening(object sender, EventArgs e)
        {
            var serviceDirectory = ServiceContainer;
            // Without a service container nothing is built or registered, and the host opens with
            // none of these services available.
            if (serviceDirectory == null)
                return;

            // Each journal entity type is paired with the string name this DataSource is given for
            // it. The same source is shared by the agent manager, scheduler, queue, journal, task
            // provider and performance advisor.
            var jobSource = new DataSource<JournalDataContext>(
                new Dictionary<Type, string>
                    {
                        {typeof(Job), "Jobs"},
                        {typeof(JobEntry), "JobEntries"},
                        {typeof(JobRequest), "JobRequests"},
                        {typeof(Task), "Tasks"},
                        {typeof(TaskEntry), "TaskEntries"}
                    });

            // The controller-side entities use the same type-to-name pairing. This source is
            // shared by agent reception, licensing, caching and configuration.
            var controllerSource = new DataSource<ControllerDataContext>(
                new Dictionary<Type, string>
                    {
                        {typeof(Agent), "Agents"},
                        {typeof(Cache), "Caches"},
                        {typeof(License), "Licenses"},
                        {typeof(Data.Configuration), "Configurations"},
                    });

            // The one reception instance feeds the client factory, agent manager, cache controller
            // and state provider, and it is registered under two interfaces.
            var agentReception = new AgentReception(controllerSource);
            var agentClientFactory = new AgentClientFactory<MetadataResolver>(agentReception, Settings.AgentConfiguration);
            var licenseManager = CreateLicenseManager(controllerSource);
            var agentManager = new AgentManager(serviceDirectory, agentReception, jobSource, agentClientFactory);

            // The same lock instance goes to the calendar and the scheduler, so the two
            // synchronize against each other. SupportsRecursion lets a thread that already holds
            // the lock acquire it again.
            var readerWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            var scheduler = new Scheduler(serviceDirectory, new Calendar(readerWriterLock), readerWriterLock, jobSource);
            var jobQueue = new JobQueue(jobSource, scheduler);
            var transactionJournal = new TransactionJournal(jobSource);
            var taskProvider = new TaskProvider(jobSource, scheduler);
            var cacheController = new CacheController(agentReception, controllerSource);
            var configurationService = new ConfigurationService(controllerSource);
            var agentStateProvider = new AgentStateProvider(agentReception, licenseManager, agentManager);
            var securityProviders = new SecurityProvidersRegistry(ServiceContainer);

            Register<QuaveRen.Server.Execution.IAgentReception>(agentReception);
            Register<Controller.Execution.IAgentRegistry>(agentReception);
            Register<Controller.Execution.IAgentClientFactory>(agentClientFactory);
            Register<Controller.Execution.IAgentManager>(agentManager);
            Register<QuaveRen.Server.Scheduling.IScheduler>(scheduler);
            // One JobQueue serves as queue, journal and journal watcher, so callers of any of the
            // three share its state.
            Register<QuaveRen.Server.Journal.IJobQueue>(jobQueue);
            Register<QuaveRen.Server.Journal.IJournal>(jobQueue);
            Register<QuaveRen.Server.Journal.IJournalWatcher>(jobQueue);
            Register<QuaveRen.Server.Execution.ITaskProvider>(taskProvider);
            Register<QuaveRen.Server.Caching.ICacheController>(cacheController);
            Register<QuaveRen.Server.Caching.ICacheProvider>(cacheController);
            Register<QuaveRen.Server.Configuration.IConfiguration>(configurationService);
            Register<QuaveRen.Server.Licensing.ILicenseManager>(licenseManager);
            Register<QuaveRen.Server.Execution.IAgentStateProvider>(agentStateProvider);

            Register(new PerformanceAdvisor(jobSource));
            // This registration is a delegate rather than an instance. Each time it is invoked, it
            // builds a new SecurityProvidersRegistry and provider instead of reusing
            // securityProviders.
            Register<QuaveRen.Server.Security.ISecurityProvider>(() => new SecurityProvidersRegistry(ServiceContainer).CreateProvider());

            Register<IAuditingService>(new AuditingService(configurationService));
            Register<ISecurityProvidersRegistry>(securityProviders);

            // The Director is not stored, so anything it links between the agent manager and the
            // transaction journal must happen in its constructor.
            new Director(agentManager, transactionJournal);

            // Every job the scheduler raises is put on the queue. The id assigned by Enqueue is
            // discarded.
            scheduler.ScheduleJob += x =>
                                     {
                                         string jobId;
                                         jobQueue.Enqueue(x, out jobId);
                                     };

            // Update runs last, once the scheduler exists, using the document engine taken from
            // the service directory.
            Ar8SReportSchedulesUpdate.Update(scheduler, serviceDirectory.Get<TeslaDb.Common.IDocumentEngine>());
        }

        static LicenseManager CreateLicenseManager(DataSource<ControllerDataContext> controllerSource)
        {
            // Trial activation chains the Gsac activation system with a trial licence validator.
            // The manager stores licenses through the controller data source.
            var trial = new ChainActivationSystem(new GsacActivationSystem(), new ILicenseValidator[] { new TrialLicenceValidator() });
            var licenseRegistry = new DataSourceLicenseRegistry(controllerSource);
            return new LicenseManager(licenseRegistry, trial);
        }

        void OnOpened(object sender, EventArgs e)
        {
            var service = (ServiceHostBase)sender;
            // The address comes from the first endpoint whose contract is IMetadataExchange. If no
            // such endpoint exists, FirstOrDefault yields null and that null is passed to Open.
            var address = service.Description.Endpoints
                                 .Where(x => x.Contract.ContractType == typeof(IMetadataExchange))
                                 .Select(x => x.Address)
                                 .FirstOrDefault();

            _udpListener.Open(address);
        }

        void OnClosing(object sender, EventArgs e)
        {
            // The listener is closed both here and in OnFaulted, so it stops on a normal shutdown
            // and on a fault.
            _udpListener.Close();
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Registrations are removed roughly in reverse of their order in OnOpening.
            Unregister<QuaveRen.Server.Security.ISecurityProvider>();
            Unregister<QuaveRen.Server.Execution.IAgentStateProvider>();
            Unregister<QuaveRen.Server.Licensing.ILicenseManager>();
            Unregister<QuaveRen.Server.Configuration.IConfiguration>();
            Unregister<QuaveRen.Server.Caching.ICacheProvider>();
            Unregister<QuaveRen.Server.Caching.ICacheController>();
            Unregister<QuaveRen.Server.Execution.ITaskProvider>();
            Unregister<QuaveRen.Server.Journal.IJournal>();
            Unregister<QuaveRen.Server.Journal.IJobQueue>();
            Unregister<QuaveRen.Server.Scheduling.IScheduler>();
            Unregister<Controller.Execution.IAgentManager>();
            Unregister<Controller.Execution.IAgentClientFactory>();
            Unregister<Controller.Execution.IAgentRegistry>();
            Unregister<QuaveRen.Server.Execution.IAgentReception>();
        }

        void OnFaulted(object sender, EventArgs e)
        {
            _udpListener.Close();
        }

        /// <summary>
        /// Subscribing this empty handler means unknown messages reach it and are then ignored.
        /// </summary>
        static void OnUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        { }
    }
}
