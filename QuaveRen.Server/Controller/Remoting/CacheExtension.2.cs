/*
 * Maps cache data contracts to and from the controller's implementation types and throws
 * ArgumentException for any subtype it doesn't handle.
 */
using System;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Caching;
using QuaveRen.Server.Remoting.Controller;
using ImplementationExpiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Server.Controller.Remoting
{
    internal static class CacheExtension
    {
        public static IExpiration FromDataContract(this Expiration expiration)
        {
            if (expiration is SlidingExpiration)
            {
                // Sliding sets only the second constructor argument and absolute only the first.
                // Null also fails both is checks and ends in the exception.
                return new ImplementationExpiration(null, ((SlidingExpiration)expiration).Value);
            }
            if (expiration is AbsoluteExpiration)
            {
                return new ImplementationExpiration(((AbsoluteExpiration)expiration).Value, null);
            }
            throw new ArgumentException("This should be sliding or absolute expiration");
        }

        public static ICache FromDataContract(this AgentCache cache)
        {
            // Only the Id is carried over.
            return new RemoteCache {Id = cache.Id};
        }

        public static Cache ToDataContract(this ICache cache)
        {
            if (cache is RemoteCache)
            {
                RemoteCache remote = (RemoteCache)cache;
                // Only the metadata and the non-existent key are copied. A null cache or any other
                // ICache type throws.
                return new Cache {MetaData = remote.Metadata, NonExistentKey = remote.NonExistentKey};
            }
            throw new ArgumentException("Onle RemoteCache is supported");
        }
    }
}
