/*
 * Pools executors per executor type and hosts each in a sandbox application domain whose
 * permission set depends on the type. Initialize must run first to create the singleton.
 * FetchExecutor then reuses an idle executor with a matching specialization or builds one through
 * a helper inside the sandbox, and ReleaseExecutor puts it back. The pool also sponsors remoting
 * leases so cross-domain proxies stay alive. When a sandbox domain unloads, its helper calls back
 * so the pool can forget that domain's executors and cached permissions.
 */
using System;
using System.Collections.Generic;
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

namespace QuaveRen.Server.Runner.Executing
{
  internal sealed class ExecutorPool : MarshalByRefObject, ISponsor
  {
    /// <summary>
    /// Set by Initialize. The static fetch and release helpers dereference it, so they need
    /// Initialize to have run first.
    /// </summary>
    private static ExecutorPool _instance;

    private readonly object _syncRoot = new object();
    /// <summary>
    /// Idle executors keyed by executor type. Fetch takes entries out and Release adds them back.
    /// </summary>
    private readonly Dictionary<Type, List<Executor>> _executorCache = new Dictionary<Type, List<Executor>>();
    /// <summary>
    /// Permission set computed once per executor type. It is cleared whenever any sandbox domain
    /// unloads.
    /// </summary>
    private readonly Dictionary<Type, PermissionSet> _executorPermission = new Dictionary<Type, PermissionSet>();
    /// <summary>
    /// Executors created in each sandbox, keyed by AppDomain.Id, so that domain unload can find and
    /// detach them.
    /// </summary>
    private readonly Dictionary<int, List<Executor>> _executorById = new Dictionary<int, List<Executor>>();
    private readonly ILocalCache _cache;

    /// <summary>
    /// One sandbox per permission set, so executor types with equal grants share a domain. Lookups
    /// scan with PermissionSet.Equals rather than using the hash.
    /// </summary>
    private Dictionary<PermissionSet, AppDomain> _appDomains = new Dictionary<PermissionSet, AppDomain>();

    public static FileInfo SandboxConfigFile { get; private set; }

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

    /// <summary>
    /// With no file given, it falls back to the current domain's configuration file and logs a
    /// warning. A later call replaces the existing pool.
    /// </summary>
    public static void Initialize(CacheCrossAppDomainProxy cacheProxy, FileInfo sandboxConfigFile)
    {
      if(sandboxConfigFile == null)
      {
        var domain = AppDomain.CurrentDomain;
        sandboxConfigFile = new FileInfo(domain.SetupInformation.ConfigurationFile);
        DiagContext.Runner.TraceWarning("sandbox configuration file is omitted, using runner's one: " + sandboxConfigFile);
      }
      _instance = new ExecutorPool(cacheProxy, sandboxConfigFile);
    }

    public static void Initialize(CacheCrossAppDomainProxy cacheProxy)
    {
      Initialize(cacheProxy, null);
    }

    public static TExecutor FetchExecutor<TExecutor>() where TExecutor : Executor, new()
    {
      return _instance.Fetch<TExecutor>();
    }

    public static TExecutor FetchExecutor<TExecutor>(ExecutorSpecialization specialization) where TExecutor : Executor, new()
    {
      return _instance.Fetch<TExecutor>(specialization);
    }

    public static void ReleaseExecutor<TExecutor>(TExecutor executor) where TExecutor : Executor
    {
      _instance.Release(executor);
      GC.Collect();
    }

    /// <summary>
    /// Each renewal extends a sponsored lease by its initial lease time, so proxies the pool
    /// sponsors stay alive while the pool answers.
    /// </summary>
    TimeSpan ISponsor.Renewal(ILease lease)
    {
      return lease.InitialLeaseTime;
    }

    /// <summary>
    /// Returning null gives the pool's own remoting object no lease, so sandbox helpers can keep
    /// calling back into it.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    private TExecutor Fetch<TExecutor>() where TExecutor : Executor, new()
    {
      return Fetch<TExecutor>(ExecutorSpecialization.Default);
    }

    /// <summary>
    /// Under the lock, this caches the type's permission set and takes the first idle executor
    /// whose specialization equals the request. If none matches, FirstOrDefault yields null, Remove
    /// finds nothing, and a new executor is built and stamped with the specialization. Every
    /// returned executor gets the pool registered as its lease sponsor.
    /// </summary>
    private TExecutor Fetch<TExecutor>(ExecutorSpecialization specialization) where TExecutor : Executor, new()
    {
      lock (_syncRoot)
      {
        PermissionSet permissions;
        if (!_executorPermission.TryGetValue(typeof(TExecutor), out permissions))
        {
          permissions = GetExecutorPermissions<TExecutor>();
          _executorPermission.Add(typeof(TExecutor), permissions);
        }
        List<Executor> executors;
        if (!_executorCache.TryGetValue(typeof(TExecutor), out executors))
        {
          executors = new List<Executor>();
          _executorCache.Add(typeof(TExecutor), executors);
        }
        var executor = default(TExecutor);
        if (executors.Count > 0)
        {
          executor = (TExecutor)executors.FirstOrDefault(ex => Equals(ex.Specialization, specialization));
          executors.Remove(executor);
          DiagContext.Runner.TraceVerbose("The executor was taken from the cache.");
        }
        if (executor == null)
        {
          executor = InstantiateExecutor<TExecutor>(permissions);
          if (executor == null)
          {
            throw new InvalidOperationException("Unable to instantiate executor.");
          }
          executor.Specialization = specialization;
        }
        executor.RegisterSponsor(this);
        return executor;
      }
    }

    /// <summary>
    /// The list is found by the compile-time TExecutor, which has to match the type used to fetch.
    /// A type without a list is ignored, and a repeated release adds nothing, so one executor is
    /// never queued twice.
    /// </summary>
    private void Release<TExecutor>(TExecutor executor) where TExecutor : Executor
    {
      lock (_syncRoot)
      {
        List<Executor> executors;
        if (_executorCache.TryGetValue(typeof(TExecutor), out executors))
        {
          try
          {
            if (executors.Contains(executor))
            {
              return;
            }
            executors.Add(executor);
            DiagContext.Runner.TraceVerbose("The executor was put into the cache.");
          }
          catch(Exception e)
          {
            DiagContext.Runner.TraceVerbose("Cannot put executor into the cache. " + e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Grants execution, serialization formatter, assertion and member-access reflection.
    /// ARRenderer and its subclasses also get unrestricted SQL client access, so they end up in a
    /// separate sandbox from other executor types.
    /// </summary>
    private static PermissionSet GetExecutorPermissions<TExecutor>() where TExecutor : Executor
    {
      var permissions = new PermissionSet(PermissionState.None);
      permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
      permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.SerializationFormatter));
      permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Assertion));
      permissions.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.MemberAccess));
      if (typeof(ARRenderer).IsAssignableFrom(typeof(TExecutor)))
      {
        permissions.AddPermission(new System.Data.SqlClient.SqlClientPermission(PermissionState.Unrestricted));
      }
      return permissions;
    }

    private TExecutor InstantiateExecutor<TExecutor>(PermissionSet permissions) where TExecutor : Executor, new()
    {
      AppDomain domain;
      // A default KeyValuePair means no sandbox has this grant yet. A new sandbox also loads the
      // entry assembly by its full name.
      var pair = _appDomains.FirstOrDefault(x => x.Key.Equals(permissions));
      if (!pair.Equals(default(KeyValuePair<PermissionSet, AppDomain>)))
      {
        domain = pair.Value;
      }
      else
      {
        domain = SandboxFactory.CreateSandbox<TExecutor>(SandboxConfigFile, permissions);
        var current = Assembly.GetEntryAssembly();
        if (current != null && !string.IsNullOrEmpty(current.FullName))
        {
          domain.Load(current.FullName);
        }
        _appDomains.Add(permissions, domain);
      }
      var asm = Assembly.GetExecutingAssembly();
      if (asm == null || asm.FullName == null)
      {
        throw new InvalidOperationException("Unable to get executing assembly or it's name.");
      }
      // Creates the helper inside the sandbox from this assembly's code base. Unwrap yields a
      // proxy, so Init runs in the sandbox and builds the executor there.
      var helper = (SandBoxHelper<TExecutor>) Activator.CreateInstanceFrom(domain, asm.CodeBase, typeof (SandBoxHelper<TExecutor>).FullName).Unwrap();
      var executor = helper.Init(this, _cache);
      // The cache and cache directory are registered for the domain on every instantiation, not
      // only when the domain is new.
      CacheManager.RegisterCache(domain, _cache);
      CacheManager.RegisterCacheDirectory(domain, Resources.Settings.CacheDirectory.FullName);
      // Records the executor under its domain's Id so DestroyExecutor can find it later.
      var executors = _executorById.FirstOrDefault(x => x.Key == domain.Id).Value;
      if (executors == null)
      {
        executors = new List<Executor>();
      }
      if (!executors.Any(x => x.Equals(executor)))
      {
        executors.Add(executor);
        _executorById[domain.Id] = executors;
      }
      DiagContext.Runner.TraceVerbose("The executor instantiated.");
      return executor;
    }

    /// <summary>
    /// Called by the sandbox helper when its domain unloads. It detaches each executor's cache,
    /// removes the executors from every idle list, forgets the domain and its permission key, and
    /// ends the pool's sponsorship of those executors. It then clears every cached permission set,
    /// so the next Fetch recomputes it.
    /// </summary>
    private void DestroyExecutor(int id)
    {
      lock (_syncRoot)
      {
        List<Executor> executors;
        if (_executorById.TryGetValue(id, out executors))
        {
          foreach (var executor in executors)
          {
            executor.InitializeCache(null);
            foreach (var executorList in _executorCache.Values)
            {
              if (executorList.Contains(executor))
              {
                executorList.Remove(executor);
              }
            }
          }
        }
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

    /// <summary>
    /// Lives inside the sandbox domain. It creates executors there and hooks domain events so the
    /// pool hears about unloads and unhandled exceptions.
    /// </summary>
    private class SandBoxHelper<TExecutor> : MarshalByRefObject where TExecutor : Executor, new()
    {
      private ExecutorPool _executorPool;

      public TExecutor Init(ExecutorPool executorPool, ILocalCache cache)
      {
        _executorPool = executorPool;
        var domain = AppDomain.CurrentDomain;
        domain.DomainUnload += OnDomainUnload;
        domain.UnhandledException += OnUnhandledException;
        // The assert lets lease registration and executor construction run despite the sandbox's
        // limited grant.
        new PermissionSet(PermissionState.Unrestricted).Assert();
        try
        {
          // Sponsoring the helper's own lease keeps the proxy the pool received from expiring.
          var lease = RemotingServices.GetLifetimeService(this) as ILease;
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

      private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
      {
        DiagContext.Runner.TraceError(args.ExceptionObject.ToString());
      }

      /// <summary>
      /// Tells the pool to drop this domain's executors, then withdraws the pool's sponsorship of
      /// this helper's lease.
      /// </summary>
      private void OnDomainUnload(object sender, EventArgs eventArgs)
      {
        var domain = (AppDomain) sender;
        _executorPool.DestroyExecutor(domain.Id);
        var lease = RemotingServices.GetLifetimeService(this) as ILease;
        if (lease != null)
        {
          lease.Unregister(_executorPool);
        }
      }
    }
  }
}
