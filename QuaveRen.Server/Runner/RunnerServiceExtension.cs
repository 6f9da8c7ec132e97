/*
 * Ties a WCF service host's lifecycle to a service container. When the host is Opening,
 * Registrator fills the container with controller proxies, a local cache, configuration, auditing,
 * the agent and the license manager. It also sets up the executor pool with a sandbox config file.
 * When the host is Closed, most of these entries are removed again. The other lifecycle handlers
 * do nothing. The sandbox config is the process config file with binding redirects appended, and
 * the process config itself is used if building it fails.
 */
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Runner.TeslaNb;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Auditing;
using GrapeCity.QuaveRen;
using System;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using System.Reflection;

namespace QuaveRen.Server.Runner {
    public class RunnerServiceExtension : ServiceExtension {
        /// <summary>
        /// Attach and Detach subscribe and unsubscribe the same six handlers; they must stay
        /// paired, or a re-attached host would register services twice.
        /// </summary>
        public override void Attach(ServiceHostBase owner) {
            base.Attach(owner);

            owner.Opening += OnOpening;
            owner.Opened += OnOpened;

            owner.Closing += OnClosing;
            owner.Closed += OnClosed;

            owner.Faulted += OnFaulted;
            owner.UnknownMessageReceived += OnUnknownMessageReceived;
        }

        public override void Detach(ServiceHostBase owner) {
            owner.Opening -= OnOpening;
            owner.Opened -= OnOpened;

            owner.Closing -= OnClosing;
            owner.Closed -= OnClosed;

            owner.Faulted -= OnFaulted;
            owner.UnknownMessageReceived -= OnUnknownMessageReceived;

            base.Detach(owner);
        }

        /// <summary>
        /// ServiceContainer comes from the base extension; when it is null, RegisterOnStarting
        /// returns at once and nothing is registered.
        /// </summary>
        private void OnOpening(object sender, EventArgs e) => Registrator.RegisterOnStarting(ServiceContainer);
        private void OnOpened(object sender, EventArgs e) { }

        private void OnClosing(object sender, EventArgs e) { }

        private void OnClosed(object sender, EventArgs e) => Registrator.UnregisterOnStopped(ServiceContainer);

        private static void OnFaulted(object sender, EventArgs e) { }
        private static void OnUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e) { }

        internal static class Registrator {
            private const double RepeatInterval = 5000;

            /// <summary>
            /// Inserts the service only if no TService is present yet, but returns the passed
            /// instance either way. On a second start the caller may therefore hold an object other
            /// than the one in the container.
            /// </summary>
            private static TService Register<TService>(IServiceContainer container, TService service)
                where TService : class
            {
                // container can be null if service explicitly configured to serve its endpoints in-process (i.e. not under engine)
                if (container != null && container.Get<TService>() == null) {
                    container.Insert(service);
                }

                return service;
            }

            private static void Unregister<TService>(IServiceContainer container)
                where TService : class
            {
                // container can be null if service explicitly configured to serve its endpoints in-process (i.e. not under engine)
                if (container == null) {
                    return;
                }

                container.Remove<TService>();
            }

            public static void RegisterOnStarting(IServiceContainer container) {
                if (container == null) { return; }

                // Order matters: the controller factory comes first because both cache proxies are
                // built from it, and the local cache needs the cache controller proxy.
                var controllerFactory = Register<IControllerFactory>(container, new ClientFactory());

                var cacheController = Register<ICacheController>(container, new CacheControllerProxy(controllerFactory));
                var cacheProvider = Register<ICacheProvider>(container, new CacheProviderProxy(controllerFactory));

                var cache = new LocalCache(new LocalCacheStorage(), cacheController);
                Register<ICache>(container, cache);

                FileInfo baseConfigFile = new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                FileInfo sandboxConfigFile;
                try {
                    sandboxConfigFile = CreateSanboxConfigFile(baseConfigFile);
                }
                catch (Exception exception) {
                    // A failure here does not stop startup: the error is traced and the executor
                    // pool gets the process's own config file instead.
                    sandboxConfigFile = baseConfigFile;
                    DiagContext.Global.TraceError("Failed to create sandbox configuration file. Using Agent config.\nError details:" + exception);
                }

                // The executor pool reaches the cache through a cross-app-domain proxy that wraps
                // both the remote cache provider and the local cache.
                ExecutorPool.Initialize(new CacheCrossAppDomainProxy(cacheProvider, cache), sandboxConfigFile);
                CodeBasedReportLoader.ClearAssemblyCache();

                var configuration = ControllerProxyFactory.Create<IConfiguration>();
                // TService is inferred as IConfiguration, and this same proxy instance is handed
                // to the auditing service below.
                Register(container, configuration);

                Register<IAuditingService>(container, new AuditingService(configuration));

                // Both objects must already be in the container. If either is missing, the Agent
                // constructor throws and the license manager is never registered.
                var stateProvider = container.Get<StateProvider>();
                var stateNotifier = container.Get<TeslaNb.AgentStateNotifier>();
                Register<IAgent>(container, new Agent(stateProvider, stateNotifier));

                Register(container, ControllerProxyFactory.Create<ILicenseManager>());
            }

            /// <summary>
            /// Removal roughly reverses registration. IAgentReception and StateProvider are removed
            /// here although this class does not register them, and IAuditingService and
            /// ILicenseManager are not removed.
            /// </summary>
            public static void UnregisterOnStopped(IServiceContainer container) {
                Unregister<IConfiguration>(container);

                Unregister<IAgent>(container);
                Unregister<IAgentReception>(container);

                Unregister<ICache>(container);
                Unregister<ICacheProvider>(container);
                Unregister<ICacheController>(container);

                Unregister<StateProvider>(container);

                Unregister<IControllerFactory>(container);
            }
        }

        internal static FileInfo CreateSanboxConfigFile(FileInfo prototypeConfigFile) {
            // The file has a fixed name, so every start overwrites the previous sandbox config.
            string sandboxConfigFileName = Path.Combine(Settings.SandboxConfigFilesDirectory.FullName, "ExecutorSandbox.config");
            // With a null or missing prototype, the redirects are appended to an empty document
            // instead of a copy of the process config.
            XDocument xml = prototypeConfigFile != null && prototypeConfigFile.Exists ? XDocument.Load(prototypeConfigFile.FullName) : new XDocument();

            // The redirects are pinned to the version and public key token of the QuaveRen
            // assembly loaded in this process.
            AssemblyName arAssemblyName = typeof(SectionReport).Assembly.GetName();
            Scheduling.BindingRedirectRules.AppendRuntimeSandboxBindings(xml, arAssemblyName.Version, arAssemblyName.GetPublicKeyToken());

            xml.Save(sandboxConfigFileName);
            return new FileInfo(sandboxConfigFileName);
        }
    }
}
