using System;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Expiration of a cache item: an absolute point in time and a sliding period.
    /// </summary>
    public interface IExpiration
    {
        DateTime Absolute { get; }

        TimeSpan Sliding { get; }
    }
}
