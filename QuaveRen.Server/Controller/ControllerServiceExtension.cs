/*
 * Hooks the controller service into a WCF service host's lifecycle. When the host is opening, it
 * builds data sources over the journal and controller tables, creates the agent, license,
 * scheduling, job-queue, cache and configuration services, and registers them in the service
 * container. It then runs the Director synchronously, wires scheduled jobs into the job queue and
 * updates report schedules. Once the host is open, a UDP listener answers with the
 * metadata-exchange address. Closing or faulting closes that listener, and on close the facility
 * and cleanup daemon are disposed and services unregistered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Controller.Caching;
using QuaveRen.Server.Controller.Configuration;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Controller.Licensing;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Licensing.TrialActivation;
using QuaveRen.Server.Controller.Migration;
using QuaveRen.Server.Controller.PerformanceCounters;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using MetadataResolver = QuaveRen.Server.Controller.Execution.MetadataResolver;

namespace QuaveRen.Server.Controller
{
	/// <summary>
	/// The <see cref="T:System.ServiceModel.IExtension`1"/> which represents controller
	/// service object.
	/// </summary>
	public class ControllerServiceExtension : ServiceExtension
	{
		#region Ctor

		/// <summary>
		/// Initializes a new instance of the <see cref="ControllerServiceExtension"/>
		/// class.
		/// </summary>
		public ControllerServiceExtension()
		{
			// Created once per extension; opened in OnOpened and closed on Closing or Faulted.
			_udpListener = new UdpListener();
		}

		#endregion

		#region Overrides

        /// <summary>
        /// Attaches the extension.
        /// </summary>
        /// <param name="owner">The service host.</param>
        public override void Attach(ServiceHostBase owner)
        {
            // Handlers are added after the base attach and removed in Detach before the base
            // detach, so they are only live while attached.
            base.Attach(owner);
            owner.Opening += OnOpening;
            owner.Opened += OnOpened;
            owner.Closing += OnClosing;
            owner.Closed += OnClosed;
            owner.Faulted += OnFaulted;
            owner.UnknownMessageReceived += OnUnknownMessageReceived;
        }

		/// <summary>
		/// Detaches the extension from service.
		/// </summary>
		/// <param name="owner">The service host.</param>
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

		#endregion

		#region Events

		private void OnOpening(Object sender, EventArgs e)
		{
		    var container = ServiceContainer;

		    // Without a container nothing is built or registered.
		    if (container == null)
		        return;

			// Each entry maps an entity type to the table name the data source uses for it.
			var journalSource = new DataSource<JournalDataContext>(new Dictionary<Type, String>
        	{
				{ typeof(Data.Job), "Jobs" },
				{ typeof(Data.JobEntry), "JobEntries" },
				{ typeof(Data.JobRequest), "JobRequests" },
				{ typeof(Data.Task), "Tasks" },
				{ typeof(Data.TaskEntry), "TaskEntries" },
			});

			var controllerSource = new DataSource<ControllerDataContext>(new Dictionary<Type, String>
			{
				{ typeof(Agent), "Agents" },
				{ typeof(Cache), "Caches" },
				{ typeof(License), "Licenses" },
				{ typeof(Data.Configuration), "Configurations" },
			});

		    // One reception object serves as both IAgentReception and IAgentRegistry and is shared
		    // by the client factory, cache controller and state provider.
		    var agentReception = new AgentReception(controllerSource);
			var agentFactory = new AgentClientFactory<MetadataResolver>( agentReception, Settings.AgentConfiguration );

			var licenseManager = CreateLicenseManager( controllerSource );

            // The calendar and scheduler share this one lock; recursion support lets a thread
            // already holding it take it again.
            var readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			var scheduler = new Scheduler(container, new Calendar(readerWriterLockSlim), readerWriterLockSlim, journalSource);
			var jobQueue = new JobQueue(journalSource, scheduler);
			var cacheController = new CacheController(agentReception, controllerSource);
			var configuration = new ConfigurationService(controllerSource);
		    var agentStateProvider = new AgentStateProvider(agentReception, licenseManager, agentFactory);

            #region Registration

            var securityRegistry = new SecurityProvidersRegistry(ServiceContainer);

            Register<IAgentReception>(agentReception);
			Register<IAgentRegistry>(agentReception);
			Register<IAgentClientFactory>(agentFactory);
			Register<IScheduler>(scheduler);
			Register<IJobQueue>(jobQueue);
			// The job queue is registered under three interfaces, so all three resolve to the same
			// instance.
			Register<IJournal>(jobQueue);
			Register<IJournalWatcher>(jobQueue);
			Register<ICacheController>(cacheController);
			Register<ICacheProvider>(cacheController);
			Register<IConfiguration>(configuration);
			Register<ILicenseManager>(licenseManager);
			Register<IAgentStateProvider>(agentStateProvider);
			Register(new PerformanceAdvisor(journalSource,controllerSource));
            // Registered as a delegate, not an instance; each invocation builds a fresh
            // SecurityProvidersRegistry and asks it for a provider.
            Register<ISecurityProvider>(() => new SecurityProvidersRegistry(ServiceContainer).CreateProvider());
		    Register<IAuditingService>(new AuditingService(configuration));
            Register<ISecurityProvidersRegistry>(securityRegistry);
		    Register<IJournalCleaner>(new JournalCleanupDaemon(journalSource, null));
            #endregion

            // The license manager is read from the container through a delegate when the facility
            // needs it, not captured here.
            var teslaNbFacility = new TeslaNbFacility(journalSource,scheduler, agentReception,() => container.Get<ILicenseManager>());
			Register<ITeslaNbFacility>(teslaNbFacility);

			// The Director is built on a thread-pool task, and Wait blocks opening until it
			// finishes; a failure there surfaces from Wait as an AggregateException.
			using (var director = new System.Threading.Tasks.Task(
					() => new Director( new TransactionJournal( journalSource ), teslaNbFacility )))
			{
				director.Start();
				director.Wait();
			}

            // Every job the scheduler raises is enqueued; the returned token is not used.
            scheduler.ScheduleJob += job =>
            {
                string token;
                jobQueue.Enqueue(job, out token);
            };

			// Runs last, after the scheduler and the document engine are reachable through the
			// container.
			Ar8SReportSchedulesUpdate.Update(scheduler,container.Get<TeslaDb.Common.IDocumentEngine>());
		}

		/// <summary>
		/// Chains core activation with trial validation and gives the chain to a license manager
		/// backed by the Licenses table.
		/// </summary>
		private static LicenseManager CreateLicenseManager(DataSource<ControllerDataContext> controllerSource)
		{
			var coreActivation = new GsacActivationSystem(new EnProduct());
			var trialActivation = new TrialLicenceValidator();
			var activation = new ChainActivationSystem(coreActivation, trialActivation);
			return new LicenseManager(new DataSourceLicenseRegistry(controllerSource), activation);
		}

		private void OnOpened(Object sender, EventArgs e)
		{
			// Takes the first metadata-exchange endpoint; if none exists the address is null and
			// the listener's Open returns without binding.
			EndpointAddress address = ( (ServiceHostBase)sender ).Description.Endpoints
				.Where( x => x.Contract.ContractType == typeof( IMetadataExchange ) )
				.Select( x => x.Address ).FirstOrDefault();

			_udpListener.Open( address );
		}

		private void OnClosing(Object sender, EventArgs e)
		{
			_udpListener.Close();
		}

		private void OnClosed(Object sender, EventArgs e)
		{
            // Disposes the facility only when both the container and the registered facility
            // exist.
            ServiceContainer.IfNotNull(sc => sc.Get<ITeslaNbFacility>()).IfNotNull(teslaNbFacility => teslaNbFacility.Dispose());

		    var journalCleaner = ServiceContainer.Get<IJournalCleaner>() as JournalCleanupDaemon;

			if ( journalCleaner != null )
				journalCleaner.Dispose();

			// Removes the controller services from the container after the facility and cleanup
			// daemon have been disposed.
			Unregister<ISecurityProvider>();
			Unregister<IAgentStateProvider>();
			Unregister<ILicenseManager>();
			Unregister<IConfiguration>();
			Unregister<ICacheProvider>();
			Unregister<ICacheController>();
			Unregister<IJournal>();
			Unregister<IJobQueue>();
			Unregister<IScheduler>();
			Unregister<IAgentClientFactory>();
			Unregister<IAgentRegistry>();
			Unregister<IAgentReception>();
			Unregister<ITeslaNbFacility>();
			Unregister<IJournalCleaner>();
		}

		private void OnFaulted(Object sender, EventArgs e)
		{
			_udpListener.Close();
		}

        /// <summary>
        /// Unknown messages are ignored.
        /// </summary>
        private static void OnUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
        }

        #endregion

        #region Fields

        private readonly UdpListener _udpListener;

		#endregion
	}
}
