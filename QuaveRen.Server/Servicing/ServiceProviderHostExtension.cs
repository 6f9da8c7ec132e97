using System;
using System.ServiceModel;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Provides a specified <see cref="IServiceProvider"/> instance to <see cref="ServiceHost"/>
    /// </summary>
    public class ServiceProviderHostExtension : IExtension<ServiceHostBase>
    {
        /// <summary>
        /// Exposes one IServiceProvider to a WCF service host through its extension collection.
        /// </summary>
        private readonly IServiceProvider _provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceProviderHostExtension"/> class.
        /// </summary>
        /// <param name="provider">The <see cref="IServiceProvider"/> instance.</param>
        protected ServiceProviderHostExtension(IServiceProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            _provider = provider;
        }

        /// <summary>
        /// Gets a service provider instance injected through constructor.
        /// </summary>
        public IServiceProvider ServiceProvider
        {
            get { return _provider; }
        }

        #region Implementation of IExtension<ServiceHostBase>

        /// <inheritdoc/>
        public void Attach(ServiceHostBase owner)
        {
            // Runs when this extension is added to the host; it rejects a second
            // ServiceProviderHostExtension, including subclasses already present.
            var extension = owner.Extensions.Find<ServiceProviderHostExtension>();
            if (extension != null)
            {
                throw new InvalidOperationException("There is already an instance of the ServiceProviderHostExtension class associated with this owner.");
            }
        }

        /// <inheritdoc/>
        public void Detach(ServiceHostBase owner)
        {
        }

        #endregion
    }
}
