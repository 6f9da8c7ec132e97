/*
 * Builds a small per-caller service locator keyed by interface type. `Create` returns a fresh
 * provider each time, so instances are never shared between providers. Most services are
 * registered as factories and built on the first `Get`. After that the built instance replaces the
 * factory, so later calls return the same object. The storage-related entries all come from one
 * lazily created REST storage client bound to the caller's token and audit source.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.ReportServices.Remoting;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Client;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// Helper class making it possible to invoke functionality which depends on easy access to services.
    /// It is technical dependency injection implementation.
    /// </summary>
    internal static class DesignerServiceProvider
    {
        public static IServiceProvider Create(string token, AuditRequestSource auditSource)
        {
            return new ServiceProvider(token, auditSource);
        }
        private sealed class ServiceProvider : IServiceProvider
        {
            /// <summary>
            /// Each entry holds either a `Func&lt;T&gt;` factory or a ready instance. `Get` tells
            /// them apart at run time.
            /// </summary>
            private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

            public ServiceProvider(string token, AuditRequestSource auditSource)
            {
                // This configuration proxy is built eagerly. It is shared by the `IConfiguration`
                // entry and the `AuditingService`.
                var config = ControllerProxyFactory.Create<IConfiguration>();

                Add<IRestStorageClient>(() => new RestStorageClient(token, auditSource));
                // The session and the `RestClient` both resolve `IRestStorageClient` through
                // `Get`, so they come from the same client instance. Because of this, registration
                // order does not matter.
                Add<IDocumentSession>(() => ((RestStorageClient)Get<IRestStorageClient>()).Session);
                Add<RestClient>(() => ((RestStorageClient)Get<IRestStorageClient>()).RestClient);

                Add<IJobQueue>(ControllerProxyFactory.Create<IJobQueue>);

                Add<IJournal>(ControllerProxyFactory.Create<IJournal>);
                Add<ICache>(() => new CacheProxy());
                // `config` is an `IConfiguration` value, not a delegate, so the instance overload
                // stores it directly.
                Add<IConfiguration>(config);
                Add<ILicenseManager>(ControllerProxyFactory.Create<ILicenseManager>);
                Add<IAuditingService>(new AuditingService(config));
                Add<ISecurityProvider>(ControllerProxyFactory.Create<ISecurityProvider>);
            }

            /// <summary>
            /// For example, the first `Get&lt;ICache&gt;()` runs the factory and stores the new
            /// `CacheProxy`. A second call finds that instance and casts it. A type that was never
            /// registered yields null.
            /// </summary>
            public T Get<T>() where T : class
            {
                var t = default(T);
                object obj;
                if (_services.TryGetValue(typeof(T), out obj))
                {
                    if (obj is Func<T>)
                        _services[typeof(T)] = t = ((Func<T>)obj)();
                    else
                        t = (T)obj;
                }
                return t;
            }

            private void Add<T>(Func<T> func)
            {
                // `Dictionary.Add` throws on a duplicate key, so each type can be registered only
                // once.
                _services.Add(typeof(T), func);
            }

            private void Add<T>(T obj)
            {
                _services.Add(typeof(T), obj);
            }
        }
    }
}
