/*
 * Models cache expiration settings. AbsoluteExpiration carries a DateTime and SlidingExpiration a
 * TimeSpan, and CacheItemExpiration ties either one and a priority to a key. CachePolicy holds a
 * priority with optional time spans.
 */
namespace QuaveRen.Server.Storage
{
    public class Expiration
    {
    }

    public class AbsoluteExpiration : Expiration
    {
        public System.DateTime Value { get; set; }
    }

    public class CacheItemExpiration
    {
        public string Key { get; set; }

        public CacheItemPriority Priority { get; set; }

        public Expiration Expiration { get; set; }
    }

    public class CachePolicy
    {
        public CacheItemPriority Priority { get; set; }

        public System.TimeSpan? AbsoluteExpirationAppendage { get; set; }

        public System.TimeSpan? SlidingExpiration { get; set; }
    }

    public class SlidingExpiration : Expiration
    {
        public System.TimeSpan Value { get; set; }
    }
}
