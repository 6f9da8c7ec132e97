/*
 * Returns a disposable cache stream provider from a parameterless call.
 */
namespace QuaveRen.Server.Runner.Caching
{
    internal interface ICacheStreamProviderFactory
    {
        ICacheStreamProvider Create();
    }
}
