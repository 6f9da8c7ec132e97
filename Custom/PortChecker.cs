using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Resources;
using Microsoft.Deployment.WindowsInstaller;

namespace Custom
{
	/// <summary>
	/// Both actions write the outcome into a session property named by the caller. When the check
	/// cannot decide, they store the caller's "unknown" value instead of failing the install.
	/// </summary>
	public sealed class PortChecker : Custom
	{
		/// <summary>
		/// Checks whether the specified port is available.
		/// </summary>
		/// <param name="session">Windows installer session</param>
		/// <returns>Windows installer action result</returns>
		/// <remarks>
		/// Action data, separated by ';':
		///		(0): Port number
		///		(1): Name of the Windows installer session property that receives the result.
		///		(2): Protocol type: TCP or UDP
		///		(3): Value to store in the session property for "available".
		///		(4): Value to store in the session property for "unknown".
		/// </remarks>
		[CustomAction]
		public static ActionResult VerifyPortAvailability(Session session)
		{
			return Execute(session, "VerifyPortAvailability", DoVerifyPortAvailability);
		}

		/// <summary>
		/// Checks whether the specified port is accessible.
		/// </summary>
		/// <param name="session">Windows installer session</param>
		/// <returns>Windows installer action result</returns>
		/// <remarks>
		/// Action data, separated by ';':
		///		(0): Port number
		///		(1): Name of the Windows installer session property that receives the result.
		///		(2): Value to store in the session property for "accessible".
		///		(3): Value to store in the session property for "unknown".
		/// </remarks>
		[CustomAction]
		public static ActionResult VerifyPortAccessibility(Session session)
		{
			return Execute(session, "VerifyPortAccessibility", DoVerifyPortAccessibility);
		}

		private static void DoVerifyPortAvailability(Session session, String data)
		{
			var dataStrings = data.Split(';');
			var portStr = dataStrings[0];
			var resultKey = dataStrings[1];
			var type = dataStrings[2];
			var available = dataStrings[3];
			var unknown = dataStrings[4];

			string result;
			int port;
			if (!Int32.TryParse(portStr, out port))
			{
				result = unknown;
			}
			else
			{
				try
				{
					switch (type.ToUpper())
					{
						case "TCP":
							// Binding and releasing the port proves it was free at that moment. If
							// another process holds it, Start throws and the result becomes
							// unknown.
							TcpListener tcpListener = new TcpListener(IPAddress.Any, port);
							tcpListener.Start();
							tcpListener.Stop();
							result = available;
							break;
						case "UDP":
							// This client is never closed, so the port stays bound until the
							// process ends or the object is collected.
							UdpClient udpListener = new UdpClient(AddressFamily.InterNetwork);
							udpListener.ExclusiveAddressUse = true;
							udpListener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
							udpListener.EnableBroadcast = true;
							result = available;
							break;
						default:
							result = unknown;
							break;
					}
				}
				catch (Exception exception)
				{
					session.Log("Exception occured: " + exception);
					result = unknown;
				}
			}

			session[resultKey] = result;
		}

		private static void DoVerifyPortAccessibility(Session session, String data)
		{
			var dataStrings = data.Split(';');
			var portStr = dataStrings[0];
			var resultKey = dataStrings[1];
			var accessible = dataStrings[2];
			var unknown = dataStrings[3];

			string result;
			int port;
			// An unparsable port gives unknown without opening any socket.
			if (!Int32.TryParse(portStr, out port))
			{
				result = unknown;
			}
			else
			{
				try
				{
					var accepted = new AutoResetEvent(false);

					var tcpListener = new TcpListener(IPAddress.Any, port);
					tcpListener.Start();

					Action waiter = null;
					// Each accepted connection signals the event and starts the next accept. After
					// Stop, the pending callback receives ObjectDisposedException, which ends the
					// loop.
					waiter = () => tcpListener.BeginAcceptTcpClient(
						ar =>
							{
								try
								{
									tcpListener.EndAcceptTcpClient(ar);
									accepted.Set();
									waiter();
								}
								catch (ObjectDisposedException) {}
							},
						null);
					waiter();

					var connected = false;
					foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
					{
					    // IPv6 link-local, site-local and loopback addresses are skipped. IPv4
					    // addresses, including loopback, are all tried.
					    if (address.AddressFamily == AddressFamily.InterNetworkV6 &&
					        (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || IPAddress.IsLoopback(address)))
					    {
					        continue;
					    }

						try
						{
							var tcpClient = new TcpClient();
							tcpClient.Connect(new IPEndPoint(address, port));
							// Waits with no timeout until the listener accepts the connection. A
							// refused connect throws first and is only logged.
							accepted.WaitOne();
							connected = true;
						}
						catch (SocketException exception)
						{
							session.Log(String.Format("Unexpected socket exception occurred: error code {0} {1}exception {2}", exception.ErrorCode, Environment.NewLine, exception));
						}
					}

					tcpListener.Stop();
					// Accessible once a connect to any of the addresses was accepted; when every
					// connect failed, or an exception ends the check, the result is unknown.
					result = connected ? accessible : unknown;
				}
				catch (Exception exception)
				{
					session.Log("Exception occured: " + exception);
					result = unknown;
				}
			}

			session[resultKey] = result;

		}
	}
}
