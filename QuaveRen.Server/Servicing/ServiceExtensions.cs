using System;
using System.ServiceModel;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Provides a <see cref="IServiceContainer"/> instance for <see cref="T:System.ServiceModel.ServiceHost"/>.
    /// </summary>
    public class ServiceContainerHostExtension : ServiceProviderHostExtension
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceContainerHostExtension"/> class.
        /// </summary>
        /// <param name="container">The <see cref="IServiceContainer"/> instance.</param>
        public ServiceContainerHostExtension(IServiceContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Gets a service provider instance injected through constructor.
        /// </summary>
        public IServiceContainer ServiceContainer
        {
            // The cast holds because the only constructor accepts an IServiceContainer.
            get { return (IServiceContainer)ServiceProvider; }
        }
    }

    /// <summary>
    /// Provides a registration of <see cref="IServiceContainer"/> services for <see cref="T:System.ServiceModel.ServiceHost"/>.
    /// </summary>
    public abstract class ServiceExtension : IExtension<ServiceHostBase>
    {
        private IServiceContainer _container;

        /// <summary>
        /// Gets an instance of <see cref="IServiceContainer"/> associated with current <see cref="T:System.ServiceModel.ServiceHost"/> instance.
        /// </summary>
        protected IServiceContainer ServiceContainer
        {
            get { return _container; }
        }

        /// <summary>
        /// Inserts the specified service instance into the <see cref="IServiceContainer">service container</see>.
        /// </summary>
        /// <typeparam name="TService">The "key" type of service registration.</typeparam>
        /// <param name="service">The service instance to insert.</param>
        /// <returns>Service instance inserted.</returns>
        protected TService Register<TService>(TService service) where TService : class
        {
            var container = ServiceContainer;
            // Skips registration when the type already resolves, including through a parent
            // provider, so the first registration wins and Insert never throws for duplicates.
            if (container != null && container.Get<TService>() == null)
            {
                container.Insert(service);
            }

            // The instance is returned even when it was not inserted, so callers may hold an
            // object the container does not serve.
            return service;
        }

        /// <summary>
        /// Inserts the specified service instance into the <see cref="IServiceContainer">service container</see>.
        /// </summary>
        /// <typeparam name="TService">The "key" type of service registration.</typeparam>
        /// <param name="service">The service factory to insert. The service instance will be creted using this factory.</param>
        protected void Register<TService>(Func<TService> service) where TService : class
        {
            var container = ServiceContainer;
            // Get invokes an already-registered factory just to test for existence.
            if (container != null && container.Get<TService>() == null)
            {
                container.Insert(service);
            }
        }

        /// <summary>
        /// Removes a service associated with specified type.
        /// </summary>
        /// <typeparam name="TService">The "key" type of service registration.</typeparam>
        protected void Unregister<TService>() where TService : class
        {
            var container = ServiceContainer;
            if (container == null)
            {
                return;
            }
            
            container.Remove<TService>();
        }

        #region Implementation of IExtension<ServiceHostBase>

        public virtual void Attach(ServiceHostBase owner)
        {
            ServiceContainerHostExtension extension = owner.Extensions.Find<ServiceContainerHostExtension>();
            // The container extension must be added to the host before this one; otherwise
            // registrations are silently skipped.
            _container = extension == null ? null : extension.ServiceContainer;
        }

        public virtual void Detach(ServiceHostBase owner)
        {
            // After detaching, Register and Unregister become no-ops.
            _container = null;
        }

        #endregion
    }
}
