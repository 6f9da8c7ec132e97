using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Simple DI container.
    /// </summary>
    public sealed class ServiceContainer : IServiceContainer, IServiceProvider
    {
        /// <summary>
        /// Optional parent consulted when a type is not registered here; null means lookups stop at
        /// this container.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceContainer"/> class.
        /// </summary>
        public ServiceContainer()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceContainer"/> class.
        /// </summary>
        /// <param name="provider"></param>
        public ServiceContainer(IServiceProvider provider)
        {
            _provider = provider;
        }

        ///<summary>
        /// Gets an instance of specified type.
        ///</summary>
        ///<typeparam name="TService">The "key" type.</typeparam>
        ///<returns>The requested instance.</returns>
        public TService Get<TService>() where TService : class
        {
            object result;
            if (_services.TryGetValue(typeof(TService), out result))
            {
                var containerFunc = result as Func<TService>;
                // A stored Func<TService> is invoked on every Get, so a factory yields a fresh
                // result per call unless it caches.
                return containerFunc == null ? (TService)result : containerFunc();
            }

            // Unregistered types fall through to the parent provider, or null without one.
            return _provider == null ? null : _provider.Get<TService>();
        }

        /// <summary>
        /// Registers an instance of specified type.
        /// </summary>
        /// <typeparam name="TService">The "key" type.</typeparam>
        /// <param name="instance">The instance of a type args.</param>
        public void Insert<TService>(TService instance) where TService : class
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Dictionary.Add throws on a second registration for the same type; call Remove first
            // to replace.
            _services.Add(typeof(TService), instance);
        }

        /// <summary>
        /// Registers an instance of specified type.
        /// </summary>
        /// <typeparam name="TService">The "key" type.</typeparam>
        /// <param name="instance">The instance of a type args.</param>
        public void Insert<TService>(Func<TService> instance) where TService : class
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Shares the key space with instance registrations, so a type can have either an
            // instance or a factory, not both.
            _services.Add(typeof(TService), instance);
        }
        
        /// <summary>
        /// Removes an instance associated with type args.
        /// </summary>
        /// <typeparam name="TService">The "key" type.</typeparam>
        public void Remove<TService>() where TService : class
        {
            // Removing an unregistered type is a no-op; parent registrations are unaffected.
            _services.Remove(typeof(TService));
        }
    }
}
