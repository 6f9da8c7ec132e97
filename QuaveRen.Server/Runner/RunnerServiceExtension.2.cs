/*
 * Ties a service host's lifecycle to its service container: when the host opens, cache,
 * configuration, auditing, agent and licensing services are inserted and the executor pool is
 * started, and once it has closed, a list of services is removed. A client factory feeds the cache
 * controller and provider proxies, and the controller backs a local cache. The provider and local
 * cache go to the executor pool, together with a sandbox config file derived from the agent's own
 * config.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.TeslaNb;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner
{
	public class RunnerServiceExtension : ServiceExtension
	{
		/// <summary>
		/// Each handler added here is removed again in Detach, so a detached host stops calling
		/// into this extension.
		/// </summary>
		public override void Attach(ServiceHostBase owner)
		{
			base.Attach(owner);
			owner.Opening += OnOpening;
			owner.Opened += OnOpened;
			owner.Closing += OnClosing;
			owner.Closed += OnClosed;
			owner.Faulted += OnFaulted;
			owner.UnknownMessageReceived += OnUnknownMessageReceived;
		}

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

		public RunnerServiceExtension()
		{
		}

		/// <summary>
		/// Loads the prototype config when it exists, or starts from an empty document, then adds
		/// the binding redirects and writes ExecutorSandbox.config in the sandbox directory,
		/// overwriting any earlier copy; IO and XML errors propagate to the caller.
		/// </summary>
		internal static FileInfo CreateSanboxConfigFile(FileInfo prototypeConfigFile)
		{
			string configPath = Path.Combine(Resources.Settings.SandboxConfigFilesDirectory.FullName, "ExecutorSandbox.config");
			XDocument document = prototypeConfigFile != null && prototypeConfigFile.Exists
				? XDocument.Load(prototypeConfigFile.FullName)
				: new XDocument();
			// The redirects target the version and public key token of the QuaveRen assembly
			// loaded here, so the sandbox binds to the same build as the agent.
			var assemblyName = typeof(GrapeCity.QuaveRen.SectionReport).Assembly.GetName();
			BindingRedirectRules.AppendRuntimeSandboxBindings(document, assemblyName.Version, assemblyName.GetPublicKeyToken());
			document.Save(configPath);
			return new FileInfo(configPath);
		}

		private void OnOpening(object sender, EventArgs e)
		{
			Registrator.RegisterOnStarting(ServiceContainer);
		}

		private void OnOpened(object sender, EventArgs e)
		{
		}

		private void OnClosing(object sender, EventArgs e)
		{
		}

		private void OnClosed(object sender, EventArgs e)
		{
			Registrator.UnregisterOnStopped(ServiceContainer);
		}

		private static void OnFaulted(object sender, EventArgs e)
		{
		}

		private static void OnUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
		{
		}

		internal static class Registrator
		{
			private const double RepeatInterval = 5000d;

			public static void RegisterOnStarting(IServiceContainer container)
			{
				// A null container skips everything, including the executor pool setup.
				if (container == null)
					return;

				IControllerFactory controllerFactory = Register<IControllerFactory>(container, new ClientFactory());
				ICacheController cacheController = Register<ICacheController>(container, new CacheControllerProxy(controllerFactory));
				ICacheProvider cacheProvider = Register<ICacheProvider>(container, new CacheProviderProxy(controllerFactory));
				var localCache = new LocalCache(new LocalCacheStorage(), cacheController);
				Register<ICache>(container, localCache);

				AppDomain domain = AppDomain.CurrentDomain;
				var agentConfigFile = new FileInfo(domain.SetupInformation.ConfigurationFile);
				FileInfo sandboxConfigFile;
				try
				{
					sandboxConfigFile = CreateSanboxConfigFile(agentConfigFile);
				}
				catch (Exception ex)
				{
					// If the sandbox file cannot be written, the pool runs with the agent's own
					// config and the error is traced instead of stopping startup.
					sandboxConfigFile = agentConfigFile;
					DiagContext.Global.TraceError("Failed to create sandbox configuration file. Using Agent config.\nError details:" + ex);
				}

				// Must follow the cache setup, since the pool receives the provider and local
				// cache wrapped in one cross-domain proxy.
				ExecutorPool.Initialize(new CacheCrossAppDomainProxy(cacheProvider, localCache), sandboxConfigFile);
				CodeBasedReportLoader.ClearAssemblyCache();

				IConfiguration configuration = ControllerProxyFactory.Create<IConfiguration>();
				Register<IConfiguration>(container, configuration);
				Register<IAuditingService>(container, new AuditingService(configuration));
				// The state provider and notifier are read from the container, not created here,
				// so the agent gets whatever was inserted before the host opened.
				Register<IAgent>(container, new Agent(container.Get<StateProvider>(), container.Get<AgentStateNotifier>()));
				Register<ILicenseManager>(container, ControllerProxyFactory.Create<ILicenseManager>());
			}

			public static void UnregisterOnStopped(IServiceContainer container)
			{
				Unregister<IConfiguration>(container);
				Unregister<IAgent>(container);
				Unregister<IAgentReception>(container);
				Unregister<ICache>(container);
				Unregister<ICacheProvider>(container);
				Unregister<ICacheController>(container);
				Unregister<StateProvider>(container);
				Unregister<IControllerFactory>(container);
			}

			/// <summary>
			/// Inserts only when the container has no service of that type, so an existing one is
			/// kept. The passed instance is returned either way, so the proxies and local cache
			/// built from the results rest on the new instances even when older ones stay
			/// registered.
			/// </summary>
			private static TService Register<TService>(IServiceContainer container, TService service) where TService : class
			{
				if (container != null && container.Get<TService>() == null)
					container.Insert<TService>(service);
				return service;
			}

			private static void Unregister<TService>(IServiceContainer container) where TService : class
			{
				if (container == null)
					return;
				container.Remove<TService>();
			}
		}
	}
}
