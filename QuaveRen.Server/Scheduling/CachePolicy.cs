/*
 * Plain settings holder that pairs a cache item priority with an expiration rule.
 */
using QuaveRen.Server.Caching;
namespace QuaveRen.Server.Scheduling
{
	public class CachePolicy : ICachePolicy
	{
		public CacheItemPriority Priority { get; set; }

		public IExpirationRule Expiration { get; set; }
	}
}
