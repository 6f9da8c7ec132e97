/*
 * Cache provider whose Lookup returns null for every key.
 */
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Runner.Tests
{
    internal class MockCacheProvider : ICacheProvider
    {
        public ICache Lookup(string key)
        {
            return null;
        }
    }
}
