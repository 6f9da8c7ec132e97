/*
 * Runs a caller's function against a pooled executor. It fetches an executor matching the
 * requested specialization and hands it the site, the work definition and the license status. It
 * then creates the executor's cancellation support and invokes the function. Whatever the outcome,
 * it clears the site and work definition, disposes the cancellation support and returns the
 * executor to the pool.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Servicing;
#pragma warning disable 618

namespace QuaveRen.Server.Runner.Executing
{
  internal static class ExecutorFacade
  {
    public static ITaskResult UsingExecutor<TExecutor>(QuaveRen.Server.Servicing.IServiceProvider site, WorkDefinition workDefinition, LicenseStatus licenseStatus, Func<TExecutor, ITaskResult> func, ExecutorSpecialization specialization)
      where TExecutor : Executor, new()
    {
      var executor = ExecutorPool.FetchExecutor<TExecutor>(specialization);
      try
      {
        executor.Site = new MarshaledProvider(site);
        executor.WorkDefinition = workDefinition;
        executor.LicensingStatus = licenseStatus;
        executor.CreateCancellable();
        return func(executor);
      }
      finally
      {
        // Clearing these before release keeps an idle pooled executor from holding on to the
        // previous job's site and work.
        executor.Site = null;
        executor.WorkDefinition = null;
        executor.DisposeCancellable();
        ExecutorPool.ReleaseExecutor(executor);
      }
    }

    /// <summary>
    /// Deriving from MarshalByRefObject means an executor in a sandbox domain calls back into this
    /// domain through a proxy instead of receiving a copy of the provider.
    /// </summary>
    private sealed class MarshaledProvider : MarshalByRefObject, System.IServiceProvider, Servicing.IServiceProvider
    {
      private readonly Servicing.IServiceProvider _provider;

      public MarshaledProvider(Servicing.IServiceProvider provider)
      {
        _provider = provider;
      }

      public object GetService(Type type)
      {
        // Turns an untyped service request into a reflective call to the generic Get<T>. The
        // unrestricted assert lets that call proceed while sandboxed code is on the stack.
        var method = typeof(Servicing.IServiceProvider).GetMethod("Get");
        var generic = method.MakeGenericMethod(type);
        new PermissionSet(PermissionState.Unrestricted).Assert();
        try
        {
          return generic.Invoke(_provider, null);
        }
        finally
        {
          CodeAccessPermission.RevertAssert();
        }
      }

      public T Get<T>() where T : class
      {
        return _provider.Get<T>();
      }
    }
  }
}
