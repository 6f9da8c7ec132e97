using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.Controller
{
	/// <summary>
	/// Discovery responder: every datagram received is answered with the serialized metadata
	/// endpoint address.
	/// </summary>
	internal class UdpListener : UdpClient
	{
		#region Ctor, Dispose

		public UdpListener()
			: base( AddressFamily.InterNetwork )
		{
		}

		protected override void Dispose( bool disposing )
		{
			_disposed = true;

			base.Dispose( disposing );
		}

		#endregion

		#region Methods

		public void Open( EndpointAddress endpoint )
		{
			if ( endpoint == null )
				return;

			// Prepare response.
			DataContractSerializer serializer = new DataContractSerializer( typeof( EndpointAddress10 ) );
			MemoryStream ms = new MemoryStream();
			using ( ms )
				serializer.WriteObject( ms, EndpointAddress10.FromEndpointAddress( endpoint ) );
			// ToArray still works after the using block has closed the stream.
			_endpoint = ms.ToArray();
			try
			{
                // Ports are tried in order and the first one that binds is kept. A bind failure on
                // one port is swallowed so the next port can be tried. The port is not shared, so a
                // port another listener holds fails to bind (Mono would share it otherwise).
                Client.ExclusiveAddressUse = true;
                foreach (int port in Ports)
                {
                    try
                    {
                        Client.Bind(new IPEndPoint(IPAddress.Any, port));
                        break;
                    }
                    catch (Exception) {}
                }
			    BeginReceive( ReceiveCallback, null );
			}
			catch
			{
				Diagnostics.DiagContext.Controller.TraceError( "Unable to establish a UDP listener." );
				throw;
			}
		}

		private void ReceiveCallback( IAsyncResult asyncResult )
		{
			// The callback can still run after Close; it must return here before calling
			// EndReceive on the disposed socket.
			if (_disposed)
				return;
			IPEndPoint remoteEndPoint = new IPEndPoint( IPAddress.Any, 0 );
			try
			{
				EndReceive( asyncResult, ref remoteEndPoint );
				// The reply goes to the sender address that EndReceive filled in.
				Send( _endpoint, _endpoint.Length, remoteEndPoint );
			}
			catch ( SocketException ) {}
			catch ( ObjectDisposedException )
			{
				return;
			}
			// Re-arm the receive so the next request is also answered.
			try
			{
				BeginReceive( ReceiveCallback, null );
			}
			catch ( SocketException ) {}
			catch ( ObjectDisposedException ) {}
		}

		#endregion

		#region Fields

		private byte[] _endpoint;
		private bool _disposed;
		private static readonly int[] Ports = new int[] { 7923,  26637, 57323 };

		#endregion
	}
}
