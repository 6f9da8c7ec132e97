/*
 * Base for work that runs in a separate app domain. It holds the remote cache and service provider
 * that this domain hands in, and keeps their leases alive by sponsoring them. It also provides
 * cancellation that can cross the domain boundary, the task policy and expiration used when
 * caching output, and distribution of finished resources. Site and the cache should be set before
 * the executor's work runs, because services, streams and distribution all go through them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Distributing;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.SectionReportModel;
using TeslaDb.Common;
using WorkDefinition = QuaveRen.Server.Implementation.WorkDefinition;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using CacheItemPriority = QuaveRen.Server.Caching.CacheItemPriority;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Server.Runner.Executing
{
    abstract class Executor : MarshalByRefObject, System.Runtime.Remoting.Lifetime.ISponsor
    {
        private ICacheStreamProviderFactory _factory;
        private ILocalCache _cache;
        private IServiceProvider _serviceProvider;
        private InterAppDomainCancellable _interAppDomainCancellable;

        protected Executor()
        {
            _factory = new CacheStreamProviderFactory(this);
        }

        public WorkDefinition WorkDefinition { get; set; }
        public string AuthToken { get { return WorkDefinition.AuthToken; } }
        /// <summary>
        /// Moves sponsorship from the previous cache to the new one, so only the cache in use is
        /// kept alive.
        /// </summary>
        public void InitializeCache(ILocalCache cache)
        {
            RemotingExtensions.UnregisterSponsor(_cache, this);
            _cache = cache;
            RemotingExtensions.RegisterSponsor(_cache, this);
        }

        public AppDomain Domain { get { return AppDomain.CurrentDomain; } }

        /// <summary>
        /// A previous cancellable is disposed before being replaced. Without one,
        /// GetCancellationToken returns CancellationToken.None, which never signals.
        /// </summary>
        public void CreateCancellable()
        {
            if (_interAppDomainCancellable != null)
            {
                _interAppDomainCancellable.Dispose();
            }
            _interAppDomainCancellable = new InterAppDomainCancellable();
        }

        public CancellationToken GetCancellationToken()
        {
            return _interAppDomainCancellable != null ? _interAppDomainCancellable.Token : CancellationToken.None;
        }

        public void Cancel()
        {
            if (_interAppDomainCancellable != null)
            {
                _interAppDomainCancellable.Cancel();
            }
        }

        public void DisposeCancellable()
        {
            if (_interAppDomainCancellable != null)
            {
                _interAppDomainCancellable.Dispose();
            }
        }

        /// <summary>
        /// A default policy is created on every read when the work definition has none.
        /// </summary>
        public ITaskPolicy Policy { get { return WorkDefinition.TaskPolicy ?? Utils.CreateDefaultTaskPolicy(); } }
        public string CacheSalt { get { return WorkDefinition.TaskId.ToString("N"); } }
        public LicenseStatus LicensingStatus { get; set; }
        protected ILocalCache Cache { get { return _cache; } }

        /// <summary>
        /// A factory offered by Site takes precedence over the local one. Assigning null is
        /// ignored, so the getter never falls back to null.
        /// </summary>
        public ICacheStreamProviderFactory StreamProviderFactory
        {
            get { return Get<ICacheStreamProviderFactory>() ?? _factory; }
            set { if (value != null) _factory = value; }
        }

        /// <summary>
        /// One hour of absolute expiration counted from each read. Subclasses may override it;
        /// Exporter uses 15 minutes.
        /// </summary>
        protected virtual IExpiration DefaultExpiration
        {
            get
            {
                return new Expiration(DateTime.UtcNow.AddHours(1), null);
            }
        }

        protected virtual void RegisterServicesSponsor()
        {
            RemotingExtensions.RegisterSponsor(_serviceProvider, this);
        }

        protected virtual void UnregisterServicesSponsor()
        {
            RemotingExtensions.UnregisterSponsor(_serviceProvider, this);
        }

        /// <summary>
        /// Swapping the provider moves the lease sponsorship to the new object.
        /// </summary>
        public IServiceProvider Site
        {
            get { return _serviceProvider; }
            set
            {
                UnregisterServicesSponsor();
                _serviceProvider = value;
                RegisterServicesSponsor();
            }
        }

        protected TService Get<TService>() where TService : class
        {
            if (Site != null)
            {
                return Site.Get<TService>();
            }
            return null;
        }

        /// <summary>
        /// The record is built only when an auditing service is available, so callers pay nothing
        /// otherwise.
        /// </summary>
        protected void Audit(Func<AuditRecord> getRecord)
        {
            IAuditingService auditing = Get<IAuditingService>();
            if (auditing != null)
            {
                auditing.Log(getRecord());
            }
        }

        public ExecutorSpecialization Specialization { get; set; }

        /// <summary>
        /// Creates one distributor per configured distribution method and runs each in order over
        /// the same resources. Select is lazy, so each distributor is created just before it
        /// executes.
        /// </summary>
        protected void Distribute(ResourceInfo[] resources)
        {
            if (Policy.TaskDistribution == null)
            {
                return;
            }
            var configuration = Get<IConfiguration>();
            var auditing = Get<IAuditingService>();
            var distributorFactory = new DistributorFactory(Cache, configuration, auditing);
            var distributors = Policy.TaskDistribution.Methods.Select(distributorFactory.Create);
            foreach (IDistributor distributor in distributors)
            {
                distributor.Execute(resources);
            }
        }

        /// <summary>
        /// Every renewal request extends the sponsored lease by its initial lease time, for as long
        /// as this executor is registered as sponsor.
        /// </summary>
        public TimeSpan Renewal(System.Runtime.Remoting.Lifetime.ILease lease)
        {
            return lease.InitialLeaseTime;
        }

        public void RegisterSponsor(System.Runtime.Remoting.Lifetime.ISponsor sponsor)
        {
            RemotingExtensions.RegisterSponsor(this, sponsor);
        }

        public void UnregisterSponsor(System.Runtime.Remoting.Lifetime.ISponsor sponsor)
        {
            RemotingExtensions.UnregisterSponsor(this, sponsor);
        }

        #region Nested class: CacheStreamProviderFactory

        class CacheStreamProviderFactory : ICacheStreamProviderFactory
        {
            readonly Executor _executor;

            public CacheStreamProviderFactory(Executor executor)
            {
                _executor = executor;
            }

            /// <summary>
            /// Streams go to the executor's current cache with Default priority. The expiration is
            /// computed from the policy at the moment of creation.
            /// </summary>
            public ICacheStreamProvider Create()
            {
                return new CacheStreamProvider(
                    _executor.Cache,
                    EvaluateExpiration(_executor.Policy.CachePolicy.Expiration),
                    CacheItemPriority.Default
                    );
            }

            /// <summary>
            /// Null, or an Expiration with neither absolute nor sliding expiration, falls back to
            /// the executor's virtual DefaultExpiration. For example, an exporter whose policy sets
            /// no expiration caches output until now plus 15 minutes. Any other expiration is used
            /// unchanged.
            /// </summary>
            IExpiration EvaluateExpiration(IExpiration expiration)
            {
                if (expiration == null)
                {
                    return _executor.DefaultExpiration;
                }
                if (expiration is Expiration &&
                    (expiration as Expiration).Absolute == Expiration.NoAbsoluteExpiration &&
                    (expiration as Expiration).Sliding == Expiration.NoSlidingExpiration)
                {
                    return _executor.DefaultExpiration;
                }
                return expiration;
            }
        }

        #endregion
    }
}
