/*
 * Pools Executor instances that live in sandboxed AppDomains, one domain per distinct
 * PermissionSet. Initialize must run first, because the static FetchExecutor and ReleaseExecutor
 * forward to the single instance it creates. Fetching reuses an idle executor of the same type and
 * specialization, or builds a new one through SandBoxHelper inside the matching sandbox; releasing
 * puts it back in the per-type idle list. All maps are guarded by one lock, and the pool acts as
 * remoting sponsor for the leases it is registered on. When a sandbox unloads, its helper calls
 * DestroyExecutor, which forgets that domain's executors and the per-type permission map.
 */
namespace QuaveRen.Server.Runner.Executing
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using System.Security;
    using System.Security.Permissions;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Runner.Caching;
    using QuaveRen.Server.Runner.Executing.AR;
    using QuaveRen.Server.Runner.Resources;

    internal sealed class ExecutorPool : MarshalByRefObject, ISponsor
    {
        public static FileInfo SandboxConfigFile { get; private set; }

        /// <summary>
        /// Null until Initialize runs, so the static entry points throw NullReferenceException
        /// before then; a second Initialize replaces the pool and all its maps.
        /// </summary>
        private static ExecutorPool _instance;

        /// <summary>
        /// Taken by Fetch, Release and DestroyExecutor; InstantiateExecutor changes _appDomains and
        /// _executorById without locking and is called only from inside Fetch's lock.
        /// </summary>
        private readonly object _syncRoot = new object();

        private readonly ILocalCache _cache;
        /// <summary>
        /// Sandbox domain per permission set; lookups scan the entries calling Equals on each key
        /// rather than using the dictionary's hashing, and an entry is removed when its domain
        /// unloads.
        /// </summary>
        private Dictionary<PermissionSet, AppDomain> _appDomains = new Dictionary<PermissionSet, AppDomain>();

        private readonly Dictionary<Type, List<Executor>> _executorCache = new Dictionary<Type, List<Executor>>();
        /// <summary>
        /// Built once per executor type, but the whole map is cleared on any domain unload, so
        /// later fetches build fresh sets.
        /// </summary>
        private readonly Dictionary<Type, PermissionSet> _executorPermission = new Dictionary<Type, PermissionSet>();
        /// <summary>
        /// Every executor created, idle or in use, keyed by the Id of its AppDomain, so
        /// DestroyExecutor can find what to drop.
        /// </summary>
        private readonly Dictionary<Int32, List<Executor>> _executorById = new Dictionary<Int32, List<Executor>>();

        private ExecutorPool(ILocalCache cache, FileInfo sandboxConfigFile)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }
            if (sandboxConfigFile == null)
            {
                throw new ArgumentNullException("sandboxConfigFile");
            }

            _cache = cache;
            SandboxConfigFile = sandboxConfigFile;
        }

        public static void Initialize(CacheCrossAppDomainProxy cacheProxy, FileInfo sandboxConfigFile)
        {
            // A null file falls back to the current domain's own configuration file, with a
            // warning trace.
            if (sandboxConfigFile == null)
            {
                sandboxConfigFile = new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                DiagContext.Runner.TraceWarning("sandbox configuration file is omitted, using runner's one: " + sandboxConfigFile);
            }

            // cacheProxy becomes the ILocalCache handed to every executor; a null proxy makes the
            // constructor throw ArgumentNullException.
            _instance = new ExecutorPool(cacheProxy, sandboxConfigFile);
        }

        public static void Initialize(CacheCrossAppDomainProxy cacheProxy)
        {
            Initialize(cacheProxy, null);
        }

        /// <summary>
        /// Gets executor wich specified type.
        /// </summary>
        /// <typeparam name="TExecutor">The type of executor.</typeparam>
        /// <returns>Instance of <see cref="TExecutor"/>.</returns>
        public static TExecutor FetchExecutor<TExecutor>() where TExecutor : Executor, new()
        {
            return _instance.Fetch<TExecutor>();
        }

        /// <summary>
        /// Gets executor wich specified type and specialization.
        /// </summary>
        /// <typeparam name="TExecutor">The type of executor.</typeparam>
        /// <param name="specialization">The executor specialization.</param>
        /// <returns>Instance of <see cref="TExecutor"/>.</returns>
        public static TExecutor FetchExecutor<TExecutor>(ExecutorSpecialization specialization) where TExecutor : Executor, new()
        {
            return _instance.Fetch<TExecutor>(specialization);
        }

        /// <summary>
        /// Release executor into the pool
        /// </summary>
        /// <typeparam name="TExecutor">The type of executor.</typeparam>
        /// <param name="executor">Instance of <see cref="TExecutor"/>.</param>
        public static void ReleaseExecutor<TExecutor>(TExecutor executor) where TExecutor : Executor
        {
            _instance.Release(executor);
            GC.Collect();
        }

        #region ISponsor Members

        /// <summary>
        /// Called when a lease this pool sponsors is about to expire; extending it by its own
        /// initial lease time keeps the object alive while the pool stays registered.
        /// </summary>
        TimeSpan ISponsor.Renewal(ILease lease)
        {
            return lease.InitialLeaseTime;
        }

        #endregion

        /// <summary>
        /// A null lifetime service gives the pool's own remoting lease no expiry, so sandboxed
        /// helpers and executors can keep calling back into it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private TExecutor Fetch<TExecutor>() where TExecutor : Executor, new()
        {
            return Fetch<TExecutor>(ExecutorSpecialization.Default);
        }

        private TExecutor Fetch<TExecutor>(ExecutorSpecialization specialization) where TExecutor : Executor, new()
        {
            lock (_syncRoot)
            {
                // Get permission for retrieved executor type.
                PermissionSet appDomainPermissions;
                if (!_executorPermission.TryGetValue(typeof(TExecutor), out appDomainPermissions))
                {
                    appDomainPermissions = GetExecutorPermissions<TExecutor>();
                    _executorPermission.Add(typeof(TExecutor), appDomainPermissions);
                }

                List<Executor> cachedExecutors;
                if (!_executorCache.TryGetValue(typeof(TExecutor), out cachedExecutors))
                {
                    cachedExecutors = new List<Executor>();
                    _executorCache.Add(typeof(TExecutor), cachedExecutors);
                }

                var executor = default(TExecutor);
                // FirstOrDefault returns null when no idle executor has an equal specialization;
                // Remove(null) then removes nothing and a new executor is built below. With only a
                // Default executor idle, a request for a different specialization creates a second
                // instance and leaves the Default one cached.
                if (cachedExecutors.Count > 0)
                {
                    executor = (TExecutor)cachedExecutors.FirstOrDefault(ex => Equals(ex.Specialization, specialization));
                    cachedExecutors.Remove(executor);
                    DiagContext.Runner.TraceVerbose("The executor was taken from the cache.");
                }

                if (executor == null)
                {
                    executor = InstantiateExecutor<TExecutor>(appDomainPermissions);
                    if (executor == null)
                    {
                        throw new InvalidOperationException("Unable to instantiate executor.");
                    }

                    executor.Specialization = specialization;
                }

                // Every returned executor, new or reused, gets this pool as sponsor;
                // DestroyExecutor unregisters it when the executor's domain unloads.
                executor.RegisterSponsor(this);
                return executor;
            }
        }

        private void Release<TExecutor>(TExecutor executor) where TExecutor : Executor
        {
            lock (_syncRoot)
            {
                List<Executor> cachedExecutors;
                // Only types fetched before have a list, so any other executor is dropped without
                // caching; releasing the same instance twice is ignored by the Contains check.
                if (_executorCache.TryGetValue(typeof(TExecutor), out cachedExecutors))
                {
                    try
                    {
                        if (cachedExecutors.Contains(executor))
                        {
                            return;
                        }
                        cachedExecutors.Add(executor);
                        DiagContext.Runner.TraceVerbose("The executor was put into the cache.");
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any exception from the list operations is traced and the executor is
                        // simply not cached.
                        DiagContext.Runner.TraceVerbose("Cannot put executor into the cache. " + e.Message);
                    }
                }
            }
        }

        private static PermissionSet GetExecutorPermissions<TExecutor>() where TExecutor : Executor
        {
            // Every executor gets execution, serialization-formatter, assertion and member-access
            // reflection rights; Assertion is what lets sandboxed code call Assert, as
            // SandBoxHelper.Init does.
            var appDomainPermissions = new PermissionSet(PermissionState.None);
            appDomainPermissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
            appDomainPermissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.SerializationFormatter));
            appDomainPermissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Assertion));
            appDomainPermissions.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.MemberAccess));

            // ARRenderer and its subclasses also get unrestricted SqlClient access, so their set
            // differs from other executors' and can lead to a separate sandbox.
            if (typeof(ARRenderer).IsAssignableFrom(typeof(TExecutor)))
            {
                appDomainPermissions.AddPermission(new SqlClientPermission(PermissionState.Unrestricted));
            }
            return appDomainPermissions;
        }

        private TExecutor InstantiateExecutor<TExecutor>(PermissionSet permissions) where TExecutor : Executor, new()
        {
            AppDomain sandboxAppDomain;
            var appDomainPair = _appDomains.FirstOrDefault(x => x.Key.Equals(permissions));
            if (!appDomainPair.Equals(default(KeyValuePair<PermissionSet, AppDomain>)))
            {
                sandboxAppDomain = appDomainPair.Value;
            }
            else
            {
                sandboxAppDomain = SandboxFactory.CreateSandbox<TExecutor>(SandboxConfigFile, permissions);

                // The entry assembly is loaded into each new sandbox by full name when there is
                // one; Assembly.GetEntryAssembly returns null when the process has no managed
                // entry point.
                var entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null && !String.IsNullOrEmpty(entryAssembly.FullName))
                {
                    sandboxAppDomain.Load(entryAssembly.FullName);
                }
                _appDomains.Add(permissions, sandboxAppDomain);
            }

            var executingAssembly = Assembly.GetExecutingAssembly();
            if (executingAssembly == null || executingAssembly.FullName == null)
            {
                throw new InvalidOperationException("Unable to get executing assembly or it's name.");
            }

            // The helper is created inside the sandbox from this assembly's CodeBase; being a
            // MarshalByRefObject, Unwrap yields a proxy, so Init runs in the sandbox and the
            // executor it builds lives there.
            var handle = sandboxAppDomain.CreateInstanceFrom(
                executingAssembly.CodeBase,
                typeof(SandBoxHelper<TExecutor>).FullName
            );

            var helper = (SandBoxHelper<TExecutor>)handle.Unwrap();
            var executor = helper.Init(this, _cache);

            CacheManager.RegisterCache(sandboxAppDomain, _cache);
            CacheManager.RegisterCacheDirectory(sandboxAppDomain, Settings.CacheDirectory.FullName);

            // For a domain with no entry yet, the default pair's Value is null and a new list is
            // made; the list is stored under the domain's Id so the executor can be found on
            // unload.
            var executors = _executorById.FirstOrDefault(x => x.Key == sandboxAppDomain.Id).Value;
            if (executors == null)
            {
                executors = new List<Executor>();
            }
            if (!executors.Any(x => x.Equals(executor)))
            {
                executors.Add(executor);
                _executorById[sandboxAppDomain.Id] = executors;
            }

            DiagContext.Runner.TraceVerbose("The executor instantiated.");

            return executor;
        }

        /// <summary>
        /// Reached from SandBoxHelper's DomainUnload handler. Each helper in a domain subscribes,
        /// so this can run several times for one Id; later calls find no executors but still clear
        /// the permission map.
        /// </summary>
        private void DestroyExecutor(Int32 id)
        {
            lock (_syncRoot)
            {
                List<Executor> executors;
                if (_executorById.TryGetValue(id, out executors))
                {
                    foreach (var executor in executors)
                    {
                        executor.InitializeCache(null);
                        foreach (var executorCache in _executorCache.Values)
                        {
                            if (executorCache.Contains(executor))
                            {
                                executorCache.Remove(executor);
                            }
                        }
                    }
                }

                // The unloading domain's permission key is found by scanning values; once removed,
                // the next fetch with an equal set creates a new sandbox.
                var permissions = _appDomains.Where(x => x.Value.Id == id).Select(x => x.Key).FirstOrDefault();
                if (permissions != null)
                {
                    _appDomains.Remove(permissions);
                }

                _executorById.Remove(id);
                if (executors != null)
                {
                    foreach (var executor in executors)
                    {
                        executor.UnregisterSponsor(this);
                    }
                }

                _executorPermission.Clear();
            }
        }

        #region Nested Types

        /// <summary>
        /// Created inside the sandbox once per executor instantiation; it builds the executor there
        /// and ties the sandbox's unload back to the pool.
        /// </summary>
        private class SandBoxHelper<TExecutor> : MarshalByRefObject where TExecutor : Executor, new()
        {
            private ExecutorPool _executorPool;

            public TExecutor Init(ExecutorPool executorPool, ILocalCache cache)
            {
                _executorPool = executorPool;

                var appDomain = AppDomain.CurrentDomain;
                appDomain.DomainUnload += OnDomainUnload;
                appDomain.UnhandledException += OnUnhandledException;

                // Full trust is asserted only around lease registration and executor construction,
                // and the finally block reverts it even if construction throws.
                new PermissionSet(PermissionState.Unrestricted).Assert();
                try
                {
                    var lease = (ILease)RemotingServices.GetLifetimeService(this);
                    if (lease != null)
                    {
                        lease.Register(_executorPool);
                    }
                    var executor = new TExecutor();
                    executor.InitializeCache(cache);
                    return executor;
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }
            }

            private void OnUnhandledException(Object sender, UnhandledExceptionEventArgs args)
            {
                DiagContext.Runner.TraceError(args.ExceptionObject.ToString());
            }

            private void OnDomainUnload(Object sender, EventArgs eventArgs)
            {
                // The sender is the unloading AppDomain, whose Id keys _executorById and is
                // matched against _appDomains.
                var domain = (AppDomain)sender;
                _executorPool.DestroyExecutor(domain.Id);
                var lease = (ILease)RemotingServices.GetLifetimeService(this);
                if (lease != null)
                {
                    lease.Unregister(_executorPool);
                }
            }
        }

        #endregion
    }
}
