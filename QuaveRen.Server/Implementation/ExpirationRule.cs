/*
 * Holds an optional absolute offset and sliding window, given either as tick counts or as
 * TimeSpans, and turns them into an Expiration anchored at a caller-supplied origin time. Null
 * parts pass through unchanged, so Expiration substitutes its no-expiry markers.
 */
using System;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	public class ExpirationRule : IExpirationRule
	{
		/// <summary>
		/// The long values are ticks. For example, 600000000 is one minute.
		/// </summary>
		public ExpirationRule(long? absoluteExpirationAppendage, long? slidingExpiration)
		{
			// Null stays null rather than becoming zero; a zero appendage would expire exactly at
			// the origin instead of never.
			AbsoluteExpirationAppendage = (absoluteExpirationAppendage != null) ? TimeSpan.FromTicks(absoluteExpirationAppendage.Value) : null;
			SlidingExpiration = (slidingExpiration != null) ? TimeSpan.FromTicks(slidingExpiration.Value) : null;
		}

		public ExpirationRule(TimeSpan? absoluteExpirationAppendage = null, TimeSpan? slidingExpiration = null)
		{
			AbsoluteExpirationAppendage = absoluteExpirationAppendage;
			SlidingExpiration = slidingExpiration;
		}

		public TimeSpan? AbsoluteExpirationAppendage { get; set; }
        public TimeSpan? SlidingExpiration { get; set; }

		public IExpiration CreateExpiration(DateTime origin)
		{
            // Origin 10:00 with a 30-minute appendage expires at 10:30. A null appendage gives
            // NoAbsoluteExpiration.
            DateTime? expiration = AbsoluteExpirationAppendage == null ? null : origin + AbsoluteExpirationAppendage.GetValueOrDefault();
			// A null sliding window becomes TimeSpan.Zero inside Expiration.
			return new Expiration(expiration, SlidingExpiration);
		}
	}
}
