using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Runner
{
    /// <summary>
    /// A client channel to the runner service of an agent.
    /// </summary>
    public interface IRunnerServiceChannel : IRunnerService, IClientChannel
    {
    }
}
