using Microsoft.AspNet.SignalR;

namespace QuaveRen.Server.RestApi
{
    /// <summary>
    /// The hub whose clients get the workers' state (TeslaNbFacility.MonitorActor).
    /// </summary>
    public class MonitorHub : Hub
    {
    }
}
