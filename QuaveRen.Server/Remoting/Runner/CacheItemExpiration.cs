#region Using directives

using System.ServiceModel;
using QuaveRen.Server.Caching;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Runner
{
    /// <summary>
    /// Provides information about expiration for a cache item.
    /// </summary>
    [MessageContract]
    public class CacheItemExpiration
    {
        /// <summary>
        /// Gets or sets cache item key.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets cache item priority.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public CacheItemPriority Priority { get; set; }

        /// <summary>
        /// Gets or sets cache item expiration.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public Expiration Expiration { get; set; }
    }
}
