using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// A client channel to the controller service.
    /// </summary>
    public interface IControllerServiceChannel : IControllerService, IClientChannel
    {
    }
}
