/*
 * Creates a service client for a remote endpoint through ServiceClientFactory, calls ExtendQuotas
 * on its binding, and exposes that single client instance without disposing it.
 */
using System;
using System.ServiceModel;
using QuaveRen.Server.Remoting;

namespace QuaveRen.Server.ReportControls.Servicing
{
    internal class RemoteClient<TServiceClient, TServiceInterface>
        where TServiceClient : ClientBase<TServiceInterface>, TServiceInterface
        where TServiceInterface : class
    {
        private readonly TServiceClient _client;

        public RemoteClient(RemoteEndpoint remoteEndpoint)
        {
            // A null endpoint throws ArgumentNullException before any client is created.
            if (remoteEndpoint == null)
                throw new ArgumentNullException("remoteEndpoint");

            _client = ServiceClientFactory.Create<TServiceClient>(remoteEndpoint);
            _client.Endpoint.Binding.ExtendQuotas();
        }

        public TServiceClient Client
        {
            get { return _client; }
        }
    }
}
