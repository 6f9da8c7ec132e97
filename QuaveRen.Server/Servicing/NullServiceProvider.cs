using System;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// The empty <see cref="IServiceProvider"/> implementation.
    /// </summary>
    public sealed class NullServiceProvider : IServiceProvider
    {
        /// <summary>
        /// Singleton instance of the empty service provider.
        /// </summary>
        public static readonly IServiceProvider Instance = new NullServiceProvider();

        /// <inheritdoc/>
        public T Get<T>() where T : class
        {
            // Always returns null for every service type; usable as a terminating fallback
            // provider.
            return default(T);
        }
    }
}
