/*
 * Converts between remoting data contracts and server cache types. Runner expirations become
 * sliding or absolute expiration objects, and an agent cache becomes a remote cache carrying its
 * id. In the other direction, only a remote cache can be turned back into a cache contract.
 */
using System;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Controller.Caching;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using Expiration = QuaveRen.Server.Implementation.Expiration;

namespace QuaveRen.Server.Controller.Remoting
{
	internal static class CacheExtension
	{
		/// <summary>
		/// Any other expiration subtype, or a null expiration, matches neither check and ends in
		/// the ArgumentException.
		/// </summary>
		public static IExpiration FromDataContract(this global::QuaveRen.Server.Remoting.Runner.Expiration expiration)
		{
			if (expiration is SlidingExpiration)
			{
				return new Expiration(sliding:((SlidingExpiration)expiration).Value);
			}

			if (expiration is AbsoluteExpiration)
			{
				return new Expiration(absolute: ((AbsoluteExpiration) expiration).Value);
			}

			throw new ArgumentException("This should be sliding or absolute expiration");
		}

		public static ICache FromDataContract(this AgentCache cache)
		{
			return new RemoteCache { Id = cache.Id };
		}

		public static Cache ToDataContract(this ICache cache)
		{
			var c = cache as RemoteCache;

			if (c != null)
			{
				return new Cache
				{
					MetaData = c.Metadata,
					NonExistentKey = c.NonExistentKey
				};
			}

			throw new ArgumentException("Onle RemoteCache is supported");
		}
	}
}
