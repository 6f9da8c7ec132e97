/*
 * Abstraction that creates instances of a reference-type channel.
 */
namespace QuaveRen.Server.ServiceModel
{
    public interface IClientFactory<TChannel> where TChannel : class
    {
        TChannel Create();
    }
}
