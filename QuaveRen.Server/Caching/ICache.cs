using System;

namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Represents the cache.
    /// </summary>
    /// <remarks><threadsafety>All methods in this interface are thread-safe.</threadsafety></remarks>
    public interface ICache
    {
        /// <summary>
        /// Inserts the specified key to the cache.
        /// </summary>
        /// <param name="key">The key to insert.</param>
        /// <param name="value">The value to insert.</param>
        void Insert(string key, CacheItemPriority priority, IExpiration expiration, ICacheValue value);
        /// <summary>
        /// Resets the expiration method.
        /// </summary>
        void ResetExpiration(string key, CacheItemPriority priority, IExpiration expiration);

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the value to get.</param>
        /// <param name="startPosition">Gets start position of the stream to load. Defaults to 0.</param>
        /// <param name="length">Gets maximum length in bytes to load. Defaults to int.MaxValue.</param>
        /// <returns>The value associated with the specified key.</returns>
        ICacheValue Get(String key, Int64 startPosition, Int32 length);
        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the value to get.</param>
        /// <returns>The value associated with the specified key.</returns>
        ICacheValue Get(String key);

        /// <summary>
        ///  Removes the specified key from the cache.
        /// </summary>
        /// <param name="key">The key to remove.</param>
        void Remove(string key);
    }
}
