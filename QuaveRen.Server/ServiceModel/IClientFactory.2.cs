/*
 * Contract for creating a new channel of type TChannel on each call.
 */
using System.ServiceModel;

namespace QuaveRen.Server.ServiceModel
{
    public interface IClientFactory<TChannel> where TChannel : class
    {
        TChannel Create();
    }
}
