/*
 * Stores absolute and sliding cache expiration, turning missing values into sentinels.
 * DateTime.MaxValue means no absolute limit, and TimeSpan.Zero means no sliding limit.
 */
using System;

using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class Expiration : IExpiration
    {
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        private readonly DateTime _absolute;
        private readonly TimeSpan _sliding;

        public Expiration(DateTime? absolute, TimeSpan? sliding)
        {
            // Example: new Expiration(null, TimeSpan.FromMinutes(5)) yields Absolute =
            // DateTime.MaxValue and Sliding = five minutes.
            _absolute = absolute.HasValue ? absolute.Value : NoAbsoluteExpiration;
            _sliding = sliding.HasValue ? sliding.Value : NoSlidingExpiration;
        }

        public DateTime Absolute
        {
            get { return _absolute; }
        }

        public TimeSpan Sliding
        {
            get { return _sliding; }
        }
    }
}
