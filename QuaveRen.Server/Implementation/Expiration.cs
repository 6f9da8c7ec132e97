/*
 * Immutable cache expiration with an absolute deadline and a sliding window. Each one falls back
 * to a sentinel meaning none.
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

		public Expiration(DateTime? absolute = null, TimeSpan? sliding = null)
		{
			// A null absolute becomes DateTime.MaxValue, and a null sliding becomes TimeSpan.Zero.
			_absolute = (absolute != null) ? absolute.Value : NoAbsoluteExpiration;
			_sliding = (sliding != null) ? sliding.Value : NoSlidingExpiration;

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
