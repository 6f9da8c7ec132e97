/*
 * Base of WCF services whose operations fetch a service of type TService and hand it to a delegate
 * through With, which returns the delegate's result in its Func form. The container is the one
 * given to the constructor, or else the one found on the current operation's host, looked up again
 * on every call.
 */
using System;
using System.ServiceModel;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Base of the WCF services that hand their calls on to services of a container: the one
    /// given to the constructor, or else the one of the host's service provider extension.
    /// </summary>
    public abstract class AdapterService
    {
        private readonly IServiceProvider _serviceProvider;

        protected AdapterService()
        {
        }

        protected AdapterService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected IServiceProvider ServiceProvider
        {
            get
            {
                // The parameterless constructor leaves this null, so each read falls back to the
                // host. Outside a WCF call, OperationContext.Current is null and the property
                // returns null.
                if (_serviceProvider != null)
                {
                    return _serviceProvider;
                }

                var context = OperationContext.Current;
                var extension = context == null ? null : context.Host.Extensions.Find<ServiceProviderHostExtension>();
                return extension == null ? null : extension.ServiceProvider;
            }
        }

        protected void With<TService>(Action<TService> action) where TService : class
        {
            action(GetService<TService>());
        }

        protected TResult With<TService, TResult>(Func<TService, TResult> func) where TService : class
        {
            return func(GetService<TService>());
        }

        private TService GetService<TService>() where TService : class
        {
            var provider = ServiceProvider;
            var service = provider == null ? null : provider.Get<TService>();
            // A missing provider, a missing extension or an unregistered service all end here,
            // with the type's full name.
            if (service == null)
            {
                throw new InvalidOperationException(string.Format("The service {0} is not available.", typeof(TService).FullName));
            }

            return service;
        }
    }
}
