/*
 * Declares a factory contract with one generic method that returns an instance of a requested
 * reference type.
 */
using Akka.Configuration;

namespace QuaveRen.Server.ServiceModel
{
    public interface IClientFactory
    {
        TChannel Create<TChannel>() where TChannel : class;
    }
}
