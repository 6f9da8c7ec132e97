/*
 * Service provider that can also register a type by instance or by factory delegate, and remove
 * it.
 */
using System;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Service container simple interface
    /// </summary>
    public interface IServiceContainer : IServiceProvider
    {
        void Insert<T>(T instance) where T : class;

        void Insert<T>(Func<T> service) where T : class;

        void Remove<T>() where T : class;
    }
}
