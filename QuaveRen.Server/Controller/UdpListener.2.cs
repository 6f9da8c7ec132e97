using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Controller
{
    /// <summary>
    /// Represents extended UDP client that listenes to the specified ports for discovery requests and automatically responses with the service endpoint address.
    /// </summary>
    internal class UdpListener : UdpClient
    {
        private byte[] _endpoint;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the UdpListener class.
        /// </summary>
        public UdpListener() : base(AddressFamily.InterNetwork)
        {
            _disposed = false;
        }

        /// <summary>
        /// Opens listener to process discovery requests.
        /// </summary>
        /// <param name="endpoint">Service endpoint to respond with.</param>
        public void Open(EndpointAddress endpoint)
        {
            // A null endpoint leaves the socket unbound and no receive is started, so discovery
            // stays off.
            if (endpoint == null)
            {
                return; // disable discovery mode
            }

            var endpointSerializer = new DataContractSerializer(typeof(EndpointAddress10));
            var endpointStream = new MemoryStream();
            using (endpointStream)
            {
                endpointSerializer.WriteObject(endpointStream, EndpointAddress10.FromEndpointAddress(endpoint));
            }
            // The reply bytes are built once here and sent unchanged to every requester.
            _endpoint = endpointStream.ToArray();

            try
            {
                // Ports are tried in order and the first successful bind wins; a failed bind is
                // ignored and the next port is tried.
                foreach (var epPort in Ports)
                {
                    try
                    {
                        Client.Bind(new IPEndPoint(IPAddress.Any, epPort));
                        break;
                    }
                    catch
                    {
                    }
                }
                // If every bind failed, this call fails on the unbound socket, and the error is
                // logged and rethrown.
                BeginReceive(ReceiveCallback, null);
            }
            catch
            {
                DiagContext.Controller.TraceError("Unable to establish a UDP listener.");
                throw;
            }
        }

        private static readonly int[] Ports = new[] { 7923, 26637, 57323 };

        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            // Disposal completes any pending receive, so the callback must stop before EndReceive
            // touches the closed socket.
            if (_disposed)
                return;

            var endpoint = new IPEndPoint(IPAddress.Any, 0);
            // Request content is ignored; any datagram gets the endpoint reply, sent back to the
            // sender's address.
            try
            {
                EndReceive(asyncResult, ref endpoint);
                Send(_endpoint, _endpoint.Length, endpoint);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Re-arms the receive, so only one receive is outstanding at a time.
            try
            {
                BeginReceive(ReceiveCallback, null);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the UdpClient and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">Flag indicating whether to dispose managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
