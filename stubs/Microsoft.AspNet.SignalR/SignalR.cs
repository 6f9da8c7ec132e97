// Stand-in for Microsoft.AspNet.SignalR (not served): only what the controller calls,
// GlobalHost.ConnectionManager.GetHubContext<THub>().Clients.All.<method>(args). No transport
// is hosted, so a hub has no connected clients and a call on All reaches nobody.
using System.Dynamic;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Base of a hub class.</summary>
    public abstract class Hub
    {
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<THub>() where THub : Hub;
    }

    public interface IHubContext
    {
        IHubConnectionContext Clients { get; }
    }

    public interface IHubConnectionContext
    {
        /// <summary>Every connected client of the hub; a method called on it is sent to each.</summary>
        dynamic All { get; }
    }

    internal sealed class ConnectionManager : IConnectionManager
    {
        public IHubContext GetHubContext<THub>() where THub : Hub => new HubContext();

        private sealed class HubContext : IHubContext, IHubConnectionContext
        {
            public IHubConnectionContext Clients => this;

            public dynamic All { get; } = new ClientProxy();
        }

        /// <summary>Sends a called method to the connected clients: there are none.</summary>
        private sealed class ClientProxy : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = null;
                return true;
            }
        }
    }
}
