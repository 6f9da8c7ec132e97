/*
 * Declares a WCF contract for remote cache operations: insert an item, get or remove by key, and
 * reset an item's expiration.
 */
using System.ServiceModel;

using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Remoting.Runner {

    [ServiceContract( Namespace = "http://schemas.datadynamics.com/quaverenserver", Name = "RunnerService" )]
    public interface IRunnerService {

        /// <summary>
        /// One-way, so the call returns once the message is sent and no reply or service fault
        /// comes back.
        /// </summary>
        [OperationContract( IsOneWay = true )]
        void CheckConnection();

        /// <summary>
        /// Request-reply, so the caller waits for completion and receives service faults.
        /// </summary>
        [OperationContract( IsOneWay = false )]
        void Insert( CacheItem item );

        [OperationContract( IsOneWay = false )]
        void ResetExpiration( CacheItemExpiration itemExpiration );

        [OperationContract( IsOneWay = false )]
        CacheValue Get( CacheKey key );

        [OperationContract( IsOneWay = false )]
        void Remove( CacheKey key );

    }

}
