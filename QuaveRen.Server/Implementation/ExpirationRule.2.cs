/*
 * Describes expiration relative to a point in time and turns it into a concrete Expiration once
 * the origin is known. The absolute part is an offset added to that origin, and the sliding part
 * passes through unchanged.
 */
using System;

using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class ExpirationRule : IExpirationRule
    {
        public ExpirationRule(long? absoluteExpirationAppendage, long? slidingExpiration)
        {
            // The long overload reads each value as a count of 100-nanosecond ticks; null stays
            // null.
            AbsoluteExpirationAppendage = absoluteExpirationAppendage == null
                                              ? default(TimeSpan?)
                                              : TimeSpan.FromTicks(absoluteExpirationAppendage.Value);

            SlidingExpiration = slidingExpiration == null
                                    ? default(TimeSpan?)
                                    : TimeSpan.FromTicks(slidingExpiration.Value);
        }

        public ExpirationRule(TimeSpan? absoluteExpirationAppendage, TimeSpan? slidingExpiration)
        {
            AbsoluteExpirationAppendage = absoluteExpirationAppendage;
            SlidingExpiration = slidingExpiration;
        }

        public TimeSpan? AbsoluteExpirationAppendage { get; set; }

        public TimeSpan? SlidingExpiration { get; set; }

        public Caching.IExpiration CreateExpiration(DateTime origin)
        {
            var o = origin;
            var a = AbsoluteExpirationAppendage;
            var s = SlidingExpiration;
            // Example: origin 10:00 with a two-hour offset gives 12:00. A null offset stays null,
            // which Expiration turns into DateTime.MaxValue. An offset pushing past
            // DateTime.MaxValue throws.
            var v = a == null ? default(DateTime?) : o + a.Value;
            return new Expiration(v, s);
        }
    }
}
