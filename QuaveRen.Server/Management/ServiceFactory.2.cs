/*
 * Keeps one lazily created, process-wide registry that maps a service type to either a ready
 * object or a Func<T> factory, and hands out services by type. The constructor fills the map; Get
 * returns a stored object as is, but runs a stored factory on every call, so factory-backed
 * services such as the controller proxies, the user context provider and the storage client are
 * built fresh for each request. Some constructor entries resolve other services through Get, so
 * the order in which entries are added matters.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Management
{
    internal static class ServiceFactory
    {
        #region ServiceProvider
        private sealed class ServiceProvider 
            : IServiceContainer
        {
            /// <summary>
            /// Each value is either the service itself or a Func&lt;T&gt; producing it; the private
            /// Get&lt;T&gt;(object) tells them apart by testing for Func&lt;T&gt; first.
            /// </summary>
            private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

            /// <summary>
            /// IConfiguration must be added before the AuditingService line below, because that
            /// line resolves it immediately through Get; moving it later would pass null to the
            /// AuditingService constructor.
            /// </summary>
            public ServiceProvider()
            {
                /* REGULAR SERVICES:    Security
                 */
                _services.Add(typeof(ISecurityProvidersRegistry), 
                    new SecurityProvidersRegistry(this));
                
                /* MANAGEMENT SERVICES: Controller
                 */
                _services.Add(typeof (IConfiguration), 
                    new Func<IConfiguration>(() => ControllerProxyFactory.Create<IConfiguration>()));
                _services.Add(typeof (IJobQueue),
                    new Func<IJobQueue>(() => ControllerProxyFactory.Create<IJobQueue>()));
                _services.Add(typeof (IJournal),
                    new Func<IJournal>(() => ControllerProxyFactory.Create<IJournal>()));
                _services.Add(typeof (ILicenseManager),  
                    new Func<ILicenseManager>(() => ControllerProxyFactory.Create<ILicenseManager>()));
                _services.Add(typeof(IAgentStateProvider),  
                    new Func<IAgentStateProvider>(() => ControllerProxyFactory.Create<IAgentStateProvider>()));
                _services.Add(typeof(ISecurityProvider),  
                    new Func<ISecurityProvider>(() => ControllerProxyFactory.Create<ISecurityProvider>()));

                /* MANAGEMENT SERVICES: Module
                 */
                _services.Add(typeof (IUserContextProvider),
                              new Func<IUserContextProvider>(() => new UserContextProvider(this)));
                // The lambda defers the lookup, so each GetUserContext call goes through the
                // factory registered just above and builds a new UserContextProvider.
                _services.Add(typeof (IEvaluationService),
                              new EvaluationService(() => Get<IUserContextProvider>().GetUserContext()));
                _services.Add(typeof (IGeneratorFactory),
                              new GeneratorFactory());

                // The cast works because IRestStorageClient's factory returns a concrete
                // RestStorageClient; each call creates a new client and takes its Session.
                Func<IDocumentSession> sc = () => ((RestStorageClient) Get<IRestStorageClient>()).Session;
                _services.Add(typeof (IDocumentSession), sc);

                // Get runs the IConfiguration factory here, so one controller proxy is created at
                // construction time and kept by the auditing service.
                _services.Add(typeof (IAuditingService), new AuditingService(Get<IConfiguration>()));
                
                _services.Add(typeof (IControllerServiceChannel),
                              new Func<IControllerServiceChannel>(
                                  () => ServiceChannelFactory<IControllerServiceChannel>.Create()));

                /* STORAGE SERVICES
                 */
                _services.Add(typeof (RestStorageClient), new Func<RestStorageClient>(CreateRestStorageClient));
                // Registering after the IDocumentSession lambda is fine because that lambda runs
                // only when the session is requested, not during construction.
                _services.Add(typeof(IRestStorageClient), new Func<IRestStorageClient>(CreateRestStorageClient));
            }
            
            private static RestStorageClient CreateRestStorageClient()
            {
                return new RestStorageClient(AuthImpl.GetAdminToken(), AuditRequestSource.Designer);
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException if T is already registered, so call
            /// Remove&lt;T&gt; first to replace a service.
            /// </summary>
            public void Insert<T>(T instance) where T : class
            {
                _services.Add(typeof(T), instance);
            }

            public void Insert<T>(Func<T> instance) where T : class
            {
                _services.Add(typeof(T), instance);
            }

            /// <summary>
            /// Removing an unregistered type does nothing.
            /// </summary>
            public void Remove<T>() where T : class
            {
                _services.Remove(typeof(T));
            }

            public T Get<T>() where T : class
            {                
                object factory;
                // An unregistered type yields null rather than an exception, so callers must check
                // the result.
                if (!_services.TryGetValue(typeof(T), out factory))
                {
                    return default(T);
                }
                
                return Get<T>(factory);
            }

            private static T Get<T>(object factory)
            {
                // If the stored value is neither a Func<T> nor a T, the cast below throws
                // InvalidCastException.
                var method = factory as Func<T>;

                return method != null 
                    ? method() 
                    : (T)factory;
            }
        }
        #endregion

        #region Props
        private static IServiceProvider _instance;
        public static IServiceProvider Instance
        {
            // The ServiceProvider is built on first access and stored in _instance for later
            // calls.
            get { return Interlocked.Singleton<IServiceProvider>(ref _instance, () => new ServiceProvider()); }
        }
        #endregion

        #region Static
        public static T Get<T>() where T : class
        {
            return Instance.Get<T>();
        }
        #endregion
    }
}
