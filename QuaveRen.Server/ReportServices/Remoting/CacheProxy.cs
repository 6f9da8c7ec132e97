/*
 * Implements ICache by forwarding each call to whichever cache the controller reports for the key.
 * Every operation opens a fresh controller channel, asks it for the key's cache and turns the
 * returned contract into a client with FromDataContract. It then runs the operation, disposes that
 * client and finally the channel. When the controller reports no cache, reads return null and
 * writes do nothing.
 */
using System;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.ReportServices.Remoting {
  public class CacheProxy : ICache {
    public void Insert ( string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value ) {
      With( key, cache => cache.Insert( key, priority, expiration, value ) );
    }

    public void ResetExpiration ( string key, CacheItemPriority priority, IExpiration expiration ) {
      With( key, cache => cache.ResetExpiration( key, priority, expiration ) );
    }

    public ICacheValue Get ( string key, long startPosition, int length ) {
      return With( key, cache => cache.Get( key, startPosition, length ) );
    }

    public ICacheValue Get ( string key ) {
      return With( key, cache => cache.Get( key ) );
    }

    public void Remove ( string key ) {
      With( key, cache => cache.Remove( key ) );
    }

    /// <summary>
    /// The inner using ends first, so the cache client is disposed before the controller channel.
    /// With no cache for the key the result is default(T), which for Get is null.
    /// </summary>
    private static T With<T> ( string key, Func<ICache, T> func ) {
      using ( var client = CreateClient() ) {
        var cacheContract = client.LookupCache( key );
        var cache = cacheContract != null ? cacheContract.FromDataContract() : null;
        if ( cache == null ) {
          return default( T );
        }
        // Disposal happens only when the cache client implements IDisposable; otherwise func runs
        // and nothing is released.
        var disposable = cache as IDisposable;
        if ( disposable != null ) {
          using ( disposable ) {
            return func( cache );
          }
        }
        return func( cache );
      }
    }

    /// <summary>
    /// With no cache for the key the action is skipped without error, so Insert, ResetExpiration
    /// and Remove on such a key are silent no-ops.
    /// </summary>
    private static void With ( string key, Action<ICache> action ) {
      using ( var client = CreateClient() ) {
        var cacheContract = client.LookupCache( key );
        var cache = cacheContract != null ? cacheContract.FromDataContract() : null;
        if ( cache == null ) {
          return;
        }
        var disposable = cache as IDisposable;
        if ( disposable != null ) {
          using ( disposable ) {
            action( cache );
            return;
          }
        }
        action( cache );
      }
    }

    /// <summary>
    /// A new channel is created for every operation and none is reused.
    /// </summary>
    private static IControllerServiceChannel CreateClient () {
      return ServiceChannelFactory<IControllerServiceChannel>.Create();
    }
  }
}
