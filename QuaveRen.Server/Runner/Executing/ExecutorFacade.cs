using System.Security;
using System.Security.Permissions;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner.Executing
{
    using System;

    /// <summary>
    /// Provides static methods for initializing and invoking an executor.
    /// </summary>
    internal static class ExecutorFacade
    {
        /// <summary>
        /// Acquires and initializes an executor, executes a the specified function, and disposes of the executor.
        /// </summary>
        /// <typeparam name="TExecutor">The executor type.</typeparam>
        /// <param name="site">The site.</param>
        /// <param name="workDefinition">The work definition.</param>
        /// <param name="licenseStatus">The license status of the remote side</param>
        /// <param name="func">The action to execute.</param>
        /// <returns>An instance of the <see cref="ITaskResult"/> interface; a task result.</returns>
        public static ITaskResult UsingExecutor<TExecutor>(
            QuaveRen.Server.Servicing.IServiceProvider site,
            WorkDefinition workDefinition,
            LicenseStatus licenseStatus,
            Func<TExecutor, ITaskResult> func,
            ExecutorSpecialization specialization)
            where TExecutor : Executor, new()
        {
            // Executors come from a pool and are reused. Every reference set below must be cleared
            // in finally, or the next task could see this task's state.
            var executor = ExecutorPool.FetchExecutor<TExecutor>(specialization);

            try
            {
                // The site is wrapped in a MarshalByRefObject so that code in another app domain
                // calls back to the real provider by reference instead of needing a serialized
                // copy.
                executor.Site = new MarshaledProvider(site);
                executor.WorkDefinition = workDefinition;
                executor.LicensingStatus = licenseStatus;
                executor.CreateCancellable();

                return func(executor);
            }
            finally
            {
                executor.Site = null;
                executor.WorkDefinition = null;
                // A new cancellable is created per use, so it is disposed before the executor is
                // released.
                executor.DisposeCancellable();
                ExecutorPool.ReleaseExecutor(executor);
            }
        }

        /// <summary>
        /// Wraps the site provided such that one can call Service methods on it.
        /// </summary>
        private sealed class MarshaledProvider : MarshalByRefObject, IServiceProvider, QuaveRen.Server.Servicing.IServiceProvider
        {
            /// <summary>
            /// The actual provider we will be wrapping.
            /// </summary>
            private readonly QuaveRen.Server.Servicing.IServiceProvider _provider;

            /// <summary>
            /// Initializes a new instance of the <see cref="MarshaledProvider"/> class.
            /// </summary>
            /// <param name="provider">The service provider to copy.</param>
            public MarshaledProvider(QuaveRen.Server.Servicing.IServiceProvider provider)
            {
                this._provider = provider;
            }

            /// <summary>
            /// Gets an instance of a service with the type provided, must be marked as serializable.
            /// </summary>
            /// <param name="type">The <see cref="Type"/> of service to return.</param>
            /// <returns>An instance of the service with the requested type; otherwise <see langword="null"/>.</returns>
            public object GetService(Type type)
            {
                // This resolves the generic Get<T> at runtime for the non-generic
                // System.IServiceProvider. Get requires a class, so a value type here makes
                // MakeGenericMethod throw ArgumentException.
                var method = typeof(QuaveRen.Server.Servicing.IServiceProvider).GetMethod("Get").MakeGenericMethod(type);
                // The unrestricted assert lets the provider's Get run without the partially
                // trusted caller's permissions. RevertAssert in finally ends the assert even if
                // Invoke throws.
                new PermissionSet(PermissionState.Unrestricted).Assert();

                try
                {
                    // Exceptions from Get reach the caller wrapped in TargetInvocationException.
                    return method.Invoke(this._provider, null);
                }
                finally
                {
                    PermissionSet.RevertAssert();
                }
            }

            /// <summary>
            /// Gets an instance of a service with the type provided, must be marked as serializable.
            /// </summary>
            /// <typeparam name="T">The type of service to return, must be marked as serializable.</typeparam>
            /// <returns>An instance of the service with the type <typeparamref name="T"/>; otherwise <see langword="null"/>.</returns>
            public T Get<T>() where T : class
            {
                return this._provider.Get<T>();
            }
        }
    }
}
