/*
 * Declares one member that yields a cache value for a given MIME type string.
 */
namespace QuaveRen.Server.Caching
{
    internal interface ILocalCacheValueProvider
    {
        ICacheValue RequestCacheValue(string mimeType);
    }
}
