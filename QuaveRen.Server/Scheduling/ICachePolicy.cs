using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Represents a policy defining cache options for a report.
	/// </summary>
	public interface ICachePolicy {
		/// <summary>
		/// Gets or sets the cache item priority.
		/// </summary>
		QuaveRen.Server.Caching.CacheItemPriority Priority { get; set; }

		/// <summary>
		/// Gets or sets the expiration rule of the cache item.
		/// </summary>
		IExpirationRule Expiration { get; set; }
	}
}
