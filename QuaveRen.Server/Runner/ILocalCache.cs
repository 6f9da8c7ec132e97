namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// The cache of this agent: a cache that also hands out new, empty values to fill.
    /// </summary>
    public interface ILocalCache : ICache
    {
        /// <summary>
        /// Creates an empty value for content of the given MIME type, to be written and then
        /// inserted.
        /// </summary>
        ICacheValue RequestCacheValue(string mimeType);
    }
}
