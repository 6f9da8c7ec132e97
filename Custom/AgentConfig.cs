/*
 * Windows Installer custom actions that find a controller server, check it, and register or
 * unregister this machine as an agent with it. Discovery broadcasts over UDP and collects the
 * replies on a callback into a temporary AR_Servers table and into the dialog's ComboBox rows.
 * Verification matches the user's entry against that table, or builds an endpoint from the entry
 * and probes it. The chosen endpoint is kept in a session property as WS-Addressing 1.0 XML, and
 * the other actions parse it back to derive the storage, controller and agent addresses and to
 * open a controller channel. Each action takes its property names as one semicolon-separated data
 * string, and each Do method fixes the order of its parts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Web.Services.Description;
using System.Web.Services.Discovery;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.ControllerClient;
using Microsoft.Deployment.WindowsInstaller;
using AgentRegistration = QuaveRen.Server.Remoting.Controller.AgentRegistration;
using AgentState = QuaveRen.Server.Execution.AgentState;
using AgentStatus = QuaveRen.Server.Execution.AgentStatus;
using IControllerServiceChannel = QuaveRen.Server.Remoting.Controller.IControllerServiceChannel;

namespace Custom
{
    public class AgentConfig : Custom
    {
        #region Constants

        /// <summary>
        /// Local UDP ports tried in turn for receiving discovery replies; the first one that binds
        /// is used.
        /// </summary>
        private static readonly int[] Ports = new[] { 7979, 37637, 15377 };

        /// <summary>
        /// Ports on which controllers are sent the discovery broadcast, one empty datagram to each.
        /// </summary>
        private static readonly int[] ControllerPorts = { 7923, 26637, 57323 };

        private const string
            DefaultControllerEndpoint = "net.tcp://{0}/ControllerService",
            MexFragment = "mex";

        /// <summary>
        /// Milliseconds that discovery waits for replies before the socket is closed.
        /// </summary>
        private const int PopulateTimeout = 5000;

        /// <summary>
        /// DefaultAgentEndpoint and DefaultDiagnosticEndpoint take this machine's host name and fix
        /// port 5050; the mex forms append /mex to them.
        /// </summary>
        private const string
            PolicyElementName = "Policy",
            PolicyNamespace2006 = "http://schemas.xmlsoap.org/ws/2004/09/policy",
            PolicyNamespace15 = "http://www.w3.org/ns/ws-policy",
            ServiceModelSectionGroup = "system.serviceModel",
            BindingsSection = ServiceModelSectionGroup + "/bindings",
            ClientSection = ServiceModelSectionGroup + "/client",
            DefaultAgentEndpoint = "net.tcp://{0}:5050/RunnerService",
            DefaultAgentMexEndpoint = DefaultAgentEndpoint + "/mex",
            DefaultDiagnosticEndpoint = "net.tcp://{0}:5050/DiagnosticService",
            DefaultDiagnosticMexEndpoint = DefaultDiagnosticEndpoint + "/mex";

        #endregion

        #region Custom Actions

        /// <summary>
        /// Each entry point gives Execute the action name and the matching Do method, which takes
        /// the session and a data string.
        /// </summary>
        [CustomAction]
        public static ActionResult PopulateServers(Session session)
        {
            return Execute(session, "PopulateServers", DoPopulateServers);
        }

        [CustomAction]
        public static ActionResult VerifyServer(Session session)
        {
            return Execute(session, "VerifyServer", DoVerifyServer);
        }

        [CustomAction]
        public static ActionResult InitializeAgentEndpoints(Session session)
        {
            return Execute(session, "InitializeAgentEndpoints", DoInitializeAgentEndpoints);
        }

        [CustomAction]
        public static ActionResult RegisterAgent(Session session)
        {
            return Execute(session, "RegisterAgent", DoRegisterAgent);
        }

        [CustomAction]
        public static ActionResult UnregisterAgent(Session session)
        {
            return Execute(session, "UnregisterAgent", DoUnregisterAgent);
        }

        #endregion

        #region PopulateServers

        /// <summary>
        /// Discovers controllers and fills the ComboBox rows for the property named by data.
        /// AR_Servers is recreated on every run, so names from an earlier run don't linger. The
        /// DROP sits inside Try because the table does not exist yet on the first run.
        /// </summary>
        private static void DoPopulateServers(Session session, string data)
        {
            // Drop and create server


            Try(() => session.Database.Execute("DROP TABLE AR_Servers"));
            session.Database.Execute("CREATE TABLE AR_Servers (Name CHAR(255), Endpoint CHAR(0) PRIMARY KEY Name)");

            var serverList = new List<string>();

            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                int port;
                // Stops at the first port for which Try reports success; Try runs the bind at
                // once, so the lambda sees the current port.
                for (var i = 0; i < Ports.Length; i++)
                {
                    port = Ports[i];
                    if (Try(() => client.Client.Bind(new IPEndPoint(IPAddress.Any, port))))
                    {
                        break;
                    }
                }

                // ReceiveCallback re-arms this receive after each datagram and adds names to
                // serverList, which this thread reads after the sleep.
                client.BeginReceive(ReceiveCallback, new AsyncState(client, session, serverList));

                foreach (var controllerPort in ControllerPorts)
                {
                    // An empty datagram goes to the limited broadcast address on each controller
                    // port; only the replies carry data.
                    client.Send(new byte[0], 0, new IPEndPoint(IPAddress.Broadcast, controllerPort));
                }

                // Replies are handled on callback threads during this sleep. Leaving the using
                // block closes the client, so the pending receive and its re-arm then fail in the
                // callback.
                Thread.Sleep(PopulateTimeout);
            }

            var property = data;

            Try(() =>
            {
                using (var record = new Record(property))
                {
                    // Clears rows left for this property, so rerunning the dialog does not list
                    // servers twice.
                    session.Database.Execute("DELETE FROM ComboBox WHERE Property = ?", record);
                }
            });

            // WiX ignores sel value in Wix.ComboCbox element for PopulateComboXXX standard controls
            // so we reset the valuse before populating
            if (session[property] == "Unspecified")
            {
                session[property] = null;
            }

            // Each server becomes a temporary ComboBox row (Property, Order, Value, Text), with
            // value and text both set to the name. Order counts from 1 in the order the replies
            // arrived, e.g. two servers get 1 and 2.
            using (var view = session.Database.OpenView("SELECT * FROM ComboBox"))
            {
                var order = 1;
                foreach (var server in serverList)
                {
                    using (var record = new Record(4))
                    {
                        record[1] = property;
                        record[2] = order;
                        record[3] = server;
                        record[4] = server;

                        view.InsertTemporary(record);
                        order++;
                    }
                }
            }
        }

        /// <summary>
        /// Carries the socket, the session and the shared name list from DoPopulateServers to each
        /// ReceiveCallback.
        /// </summary>
        private struct AsyncState
        {
            public readonly UdpClient Client;

            public readonly Session Session;

            public readonly List<string> ServerList;

            public AsyncState(UdpClient client, Session session, List<string> serverList)
            {
                Client = client;
                Session = session;
                ServerList = serverList;
            }
        }

        // NB: never call this method directly
        private static void ReceiveCallback(IAsyncResult asyncResult)
        {
            // Handles one discovery reply. The datagram body is a DataContract-serialized
            // EndpointAddress10, and the server is named by the URI's authority: the host, plus
            // the port when it is not the scheme's default.
            var state = (AsyncState)asyncResult.AsyncState;
            var client = state.Client;
            var session = state.Session;
            var serverList = state.ServerList;

            Try(() =>
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                EndpointAddress endpoint;
                using (var buffer = new MemoryStream(client.EndReceive(asyncResult, ref sender)))
                {
                    var serializer = new DataContractSerializer(typeof(EndpointAddress10));
                    var address10 = (EndpointAddress10)serializer.ReadObject(buffer);
                    endpoint = address10.ToEndpointAddress();
                }

                var name = endpoint.Uri.Authority;
                if (serverList.Contains(name) || endpoint.Uri.Host == "localhost")
                {
                    // replace host with resolved host name
                    try
                    {
                        name = name.Replace(endpoint.Uri.Host, Dns.GetHostEntry(sender.Address).HostName);
                    }
                    catch
                    {
                        name = name.Replace(endpoint.Uri.Host, sender.Address.ToString());
                    }

                    if (serverList.Contains(name))
                    {
                        return;
                    }
                }

                // The endpoint is stored unchanged as WS-Addressing 1.0 XML, even when its display
                // name was rewritten.
                var builder = new StringBuilder();
                using (var writer = XmlWriter.Create(builder))
                {
                    endpoint.WriteTo(AddressingVersion.WSAddressing10, writer);
                }

                using (var view = session.Database.OpenView("SELECT * FROM AR_Servers"))
                {
                    using (var record = new Record(2))
                    {
                        record[1] = name;
                        record[2] = builder.ToString();

                        view.InsertTemporary(record);
                    }
                }

                // The name is added only after the row is inserted, so a failed insert leaves that
                // name free for a later reply.
                serverList.Add(name);
            });

            // Re-arms for the next reply; once the socket is closed this call fails and the chain
            // ends.
            Try(() => client.BeginReceive(ReceiveCallback, state));
        }

        #endregion

        #region VerifyServer

        /// <summary>
        /// Checks the server typed or picked in the dialog and writes "Valid" or "Invalid" to the
        /// option property. Data is "optionProperty;serverProperty;endpointProperty", and only the
        /// server value is read through the session. On success the endpoint property holds the
        /// endpoint XML.
        /// </summary>
        private static void DoVerifyServer(Session session, string data)
        {
            var propertyNames = data.Split(';');
            var verificationOption = propertyNames[0];
            var server = session[propertyNames[1]];
            var endpointProperty = propertyNames[2];

            if (string.IsNullOrEmpty(server))
            {
                TopmostMessageBox.Show(
                    string.Concat(
                        "The empty string is not a valid server endpoint. Examples: ",
                        "server.domain.com:4040, net.tcp://server.domain.com:4040/ControllerService/"),
                    "QuaveRen 9 Server Installer");
                session[verificationOption] = "Invalid";
                return;
            }

            // Try to find specified server among discovered

            if (!Try(() => SelectServer(session, server, verificationOption, endpointProperty)))
            {
                EndpointAddress endpoint = null;

                // Try to create endpoint for the server

                if (!Try(() =>
                {
                    endpoint = new EndpointAddress(server);

                    // A URI whose host type is Unknown is rejected, so the second, host:port form
                    // gets tried instead.
                    if (endpoint.Uri.HostNameType == UriHostNameType.Unknown)
                    {
                        throw new InvalidOperationException();
                    }
                })
                    &&
                    !Try(() => { endpoint = new EndpointAddress(string.Format(DefaultControllerEndpoint, server)); }))
                {
                    TopmostMessageBox.Show(
                        string.Concat(
                            "The specified server endpoint has incorrect format. Examples: ",
                            "server.domain.com:4040, net.tcp://server.domain.com:4040/ControllerService/"),
                        "QuaveRen 9 Server Installer");
                    session[verificationOption] = "Invalid";
                    return;
                }

                // Create a mex endpoint

                var builder = new UriBuilder(endpoint.Uri);
                builder.Path = Path.Combine(builder.Path, MexFragment); // ControllerService/mex
                // The probe goes to the metadata address, and that mex address is what gets stored
                // on success.
                endpoint = new EndpointAddress(builder.Uri);

                // Try to connect to controller

                if (Try(() => ResolveMetadata(endpoint)))
                {
                    // Stores the probed mex endpoint in the same XML form as a discovered server.
                    SelectServer(session, verificationOption, endpointProperty, endpoint);
                }
                else
                {
                    TopmostMessageBox.Show(
                        string.Concat(
                            "Unable to establish connection to the server endpoint. This problem might be caused by ",
                            "firewall settings at the this workstation, server or any network host between this ",
                            "workstation and server."),
                        "QuaveRen 9 Server Installer");
                    session[verificationOption] = "Invalid";
                    return;
                }
            }

            // Every path that reaches this point has set the endpoint property. The metadata is
            // fetched again from that endpoint and written to the process configuration before the
            // client is built, so the client is created after the new bindings and endpoints are
            // saved and refreshed. Opening the client is the final connection test, and for a
            // discovered server it is the first contact.
            var endpointAsString = session[endpointProperty];
            try
            {
                PrepareConfigurationServiceClient(endpointAsString);

                using (var client = new ControllerServiceClient())
                {
                    client.Open();
                }
            }
            catch
            {
                TopmostMessageBox.Show(
                    string.Concat(
                        "Unable to establish connection to the server endpoint. This problem might be caused by ",
                        "firewall settings at the this workstation, server or any network host between this ",
                        "workstation and server."),
                    "QuaveRen 9 Server Installer");
                session[verificationOption] = "Invalid";
            }
        }

        /// <summary>
        /// Looks up a discovered server by name, ignoring case, e.g. "SRV:4040" matches "srv:4040".
        /// It throws when nothing matches, and DoVerifyServer's Try reads that as "not discovered".
        /// </summary>
        private static void SelectServer(Session session, string server, string verificationOption, string endpointProperty)
        {
            using (var view = session.Database.OpenView("SELECT * FROM AR_Servers"))
            {
                view.Execute();

                foreach (Record record in view)
                {
                    // Each record is disposed whether or not it matches.
                    using (record)
                    {
                        if (string.Compare(Convert.ToString(record[1]), server, true) != 0)
                        {
                            continue;
                        }
                        session[endpointProperty] = Convert.ToString(record[2]);
                        session[verificationOption] = "Valid";
                        return;
                    }
                }
            }

            throw new ArgumentOutOfRangeException("server");
        }

        /// <summary>
        /// Records a probed endpoint as WS-Addressing 1.0 XML, the same form that ReceiveCallback
        /// stores for discovered servers.
        /// </summary>
        private static void SelectServer(Session session, string verificationOption, string endpointProperty, EndpointAddress endpoint)
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
            {
                endpoint.WriteTo(AddressingVersion.WSAddressing10, writer);
            }

            session[endpointProperty] = builder.ToString();
            session[verificationOption] = "Valid";
        }

        #endregion

        #region InitializeAgentEndpoints

        private static void DoInitializeAgentEndpoints(Session session, string data)
        {
            var propertyNames = data.Split(';');
            var serverEndpoint = session[propertyNames[0]];
            var storageEndpointProperty = propertyNames[1];
            var agentEndpointProperty = propertyNames[2];
            var diagnosticEndpointProperty = propertyNames[3];
            var controllerEndpointProperty = propertyNames[4];

            // A failure, such as an empty or malformed endpoint property, stops the remaining
            // steps, and properties set before it stay set.
            Try(() =>
            {
                EndpointAddress endpoint;
                using (var reader = XmlReader.Create(new StringReader(serverEndpoint)))
                {
                    endpoint = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
                }

                var builder = new UriBuilder(endpoint.Uri);

                builder.Path = "StorageService";
                session[storageEndpointProperty] = builder.Uri.AbsoluteUri;

                builder.Path = "ControllerService";
                session[controllerEndpointProperty] = builder.Uri.AbsoluteUri;

                // Agent and diagnostic services are addressed by this machine's resolved host name
                // on port 5050.
                var hostName = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                session[agentEndpointProperty] = string.Format(DefaultAgentEndpoint, hostName);
                session[diagnosticEndpointProperty] = string.Format(DefaultDiagnosticEndpoint, hostName);
            });
        }

        #endregion

        #region Agent Registration

        /// <summary>
        /// Registers this machine with the controller and stores the returned id; data is
        /// "serverProperty;agentIdProperty". With no server endpoint nothing is registered.
        /// </summary>
        private static void DoRegisterAgent(Session session, string data)
        {
            var propertyNames = data.Split(';');
            var serverEndpoint = session[propertyNames[0]];
            var agentIdProperty = propertyNames[1];

            if (string.IsNullOrEmpty(serverEndpoint))
            {
                return;
            }

            using (var client = CreateControllerChannel(serverEndpoint))
            {
                try
                {
                    var hostName = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                    var mexAddress = new EndpointAddress(string.Format(DefaultAgentMexEndpoint, hostName));
                    var mexDiagAddress = new EndpointAddress(string.Format(DefaultDiagnosticMexEndpoint, hostName));

                    // The agent announces its runner and diagnostic mex addresses as WS-Addressing
                    // XML strings, and sends its version empty.
                    var properties = new Dictionary<string, string>
                    {
                        { "AgentVersion", string.Empty },
                        { "RunnerMexEndpoint", SerializeToString(mexAddress) },
                        { "DiagnosticMexEndpoint", SerializeToString(mexDiagAddress) }
                    };

                    // Sent with Guid.Empty as the id and status Installed; the server's id comes
                    // back in the registration.
                    var registration = client.Register(
                        new AgentState(Guid.Empty, AgentStatus.Installed, properties));

                    // A null or empty id, or one equal to Guid.Empty, counts as a refusal and goes
                    // to the catch below.
                    if (string.IsNullOrEmpty(registration.Id) || registration.Id == Guid.Empty.ToString())
                    {
                        throw new Exception("Server rejected client registration.");
                    }

                    session[agentIdProperty] = registration.Id;
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown, so the failure still reaches Execute.
                    session.Log("Error during registering agent. {0}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Unregisters this agent; data is "serverProperty;agentIdProperty;folder". When the id
        /// property is empty, the id is read from QuaveRen.Server.Agent.exe.config in that folder.
        /// Failures inside the try are only logged, so a server that can't be reached does not stop
        /// the action.
        /// </summary>
        private static void DoUnregisterAgent(Session session, string data)
        {
            var propertyNames = data.Split(';');
            var serverEndpoint = session[propertyNames[0]];
            var agentId = session[propertyNames[1]];

            if (string.IsNullOrEmpty(agentId))
            {
                var document = new XmlDocument();
                // With no resolver, the document loads without fetching external resources such as
                // DTDs.
                document.XmlResolver = null;
                document.Load(Path.Combine(
                    propertyNames[2], "QuaveRen.Server.Agent.exe.config"));

                var agentIdNode = document.SelectSingleNode(
                    "/configuration/appSettings/add[@key='RunnerService.AgentId']/@value");
                // A missing setting leaves agentId null; new Guid(null) below then throws, and the
                // error is logged.
                agentId = agentIdNode != null ? agentIdNode.Value : null;
            }

            try
            {
                // An empty server property falls back to the local named-pipe controller in
                // CreateControllerChannel.
                using (var client = CreateControllerChannel(serverEndpoint))
                {
                    var config = new Dictionary<string, string>();
                    var registration = new AgentRegistration {Id = agentId};
                    // The agent is identified both in the registration and as a Guid in the state,
                    // with status Uninstalled and no properties.
                    var state = new AgentState(new Guid(agentId), AgentStatus.Uninstalled, config);

                    client.Unregister(registration, state);
                }
            }
            catch (Exception ex)
            {
                session.Log("Error during unregistering agent. {0}", ex);
                session.Log("Unable to unregister agent by id: {0}.", agentId);
            }
        }

        #endregion

        #region Common

        /// <summary>
        /// Metadata exchange client that swaps the custom binding chosen for the mex address for a
        /// standard binding with security off and raised size quotas.
        /// </summary>
        private class ConfigurableMetadataExchangeClient : MetadataExchangeClient
        {
            /// <summary>
            /// Both quotas default to 1,000,000 bytes and apply to bindings created after they are
            /// set.
            /// </summary>
            private long _maxReceivedMessageSize = 1000000L;

            private int _maxBufferSize = 1000000;

            public long MaxReceivedMessageSize
            {
                get { return _maxReceivedMessageSize; }
                set { _maxReceivedMessageSize = value; }
            }

            public int MaxBufferSize
            {
                get { return _maxBufferSize; }
                set { _maxBufferSize = value; }
            }

            public ConfigurableMetadataExchangeClient(EndpointAddress endpointAddress)
                : base(endpointAddress)
            {
            }

            protected override ChannelFactory<IMetadataExchange> GetChannelFactory(EndpointAddress metadataAddress, string dialect, string identifier)
            {
                var factory = base.GetChannelFactory(metadataAddress, dialect, identifier);

                // Only a CustomBinding is replaced, with the standard binding for its scheme;
                // schemes other than net.tcp, net.pipe and http keep the base binding.
                var binding = factory.Endpoint.Binding as CustomBinding;
                if (binding != null)
                {
                    switch (binding.Scheme)
                    {
                        case "net.tcp":
                            factory.Endpoint.Binding = new NetTcpBinding(SecurityMode.None)
                            {
                                MaxReceivedMessageSize = _maxReceivedMessageSize,
                                MaxBufferSize = _maxBufferSize
                            };
                            break;
                        case "net.pipe":
                            factory.Endpoint.Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                            {
                                MaxReceivedMessageSize = _maxReceivedMessageSize,
                                MaxBufferSize = _maxBufferSize
                            };
                            break;
                        case "http":
#pragma warning disable 618
                            // WSHttpBinding has no MaxBufferSize, so only the message quota is
                            // raised here.
                            factory.Endpoint.Binding = new WSHttpBinding(SecurityMode.None)
#pragma warning restore 618
                            {
                                MaxReceivedMessageSize = _maxReceivedMessageSize
                            };
                            break;
                    }
                }

                return factory;
            }
        }

        /// <summary>
        /// Fetches metadata over HTTPS through WSDL discovery, using the process's Windows
        /// credentials and following redirects. Because this is an iterator, discovery runs only
        /// when the caller starts to enumerate the result.
        /// </summary>
        private static IEnumerable<MetadataSection> ResolveHttpsMetadata(EndpointAddress endpoint)
        {
            var client = new DiscoveryClientProtocol
            {
                UseDefaultCredentials = true,
                AllowAutoRedirect = true
            };

            client.DiscoverAny(endpoint.Uri.AbsoluteUri);
            client.ResolveAll();

            // Documents are tested as WSDL, then XML schema, then policy element; anything else is
            // passed through as raw metadata.
            foreach (var document in client.Documents.Values)
            {
                var wsdl = document as System.Web.Services.Description.ServiceDescription;
                if (wsdl != null)
                {
                    yield return MetadataSection.CreateFromServiceDescription(wsdl);
                    continue;
                }

                var xsd = document as XmlSchema;
                if (xsd != null)
                {
                    yield return MetadataSection.CreateFromSchema(xsd);
                    continue;
                }

                var policy = AsPolicy(document);
                if (policy != null)
                {
                    yield return MetadataSection.CreateFromPolicy(policy, null);
                    continue;
                }

                yield return new MetadataSection { Metadata = document };
            }
        }

        /// <summary>
        /// Returns the element when it is a Policy element in either policy namespace; otherwise,
        /// and for any non-element, it returns null.
        /// </summary>
        private static XmlElement AsPolicy(object value)
        {
            var element = value as XmlElement;
            if (element != null && element.LocalName == PolicyElementName)
            {
                if (element.NamespaceURI == PolicyNamespace2006
                    || element.NamespaceURI == PolicyNamespace15)
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Non-HTTPS addresses such as net.tcp, net.pipe and plain http use the mex client with a
        /// one-minute operation timeout; HTTPS goes to WSDL discovery.
        /// </summary>
        private static IEnumerable<MetadataSection> ResolveMetadata(EndpointAddress endpoint)
        {
            if (endpoint.Uri.Scheme != Uri.UriSchemeHttps)
            {
                var client = new ConfigurableMetadataExchangeClient(endpoint)
                {
                    OperationTimeout = TimeSpan.FromMinutes(1)
                };

                return client.GetMetadata(endpoint).MetadataSections;
            }

            return ResolveHttpsMetadata(endpoint);
        }

        /// <summary>
        /// Builds the client configuration from the local controller's named-pipe mex endpoint.
        /// </summary>
        private static void PrepareLocalServiceClient()
        {
            var metadataSet = new MetadataSet();
            foreach (var metadataSection in ResolveMetadata(new EndpointAddress("net.pipe://localhost/ControllerService/mex")))
            {
                metadataSet.MetadataSections.Add(metadataSection);
            }

            SaveConfiguration(metadataSet);
        }

        /// <summary>
        /// A channel of the controller's current contract. The server endpoint may be the
        /// controller's mex address: the service is at ControllerService on the same host and port
        /// (as InitializeAgentEndpoints derives it), with the binding of the address's scheme.
        /// Without a server endpoint the local controller is used.
        /// </summary>
        private static IControllerServiceChannel CreateControllerChannel(string serverEndpoint)
        {
            var endpoint = new EndpointAddress("net.pipe://localhost/ControllerService");
            if (!string.IsNullOrEmpty(serverEndpoint))
            {
                using (var reader = XmlReader.Create(new StringReader(serverEndpoint)))
                {
                    endpoint = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
                }
            }

            var builder = new UriBuilder(endpoint.Uri) { Path = "ControllerService" };
            // Only net.pipe gets a named-pipe binding; any other scheme gets net.tcp, both with
            // security off.
            var binding = builder.Scheme == "net.pipe"
                ? (System.ServiceModel.Channels.Binding)new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                : new NetTcpBinding(SecurityMode.None);

            return new ChannelFactory<IControllerServiceChannel>(binding, new EndpointAddress(builder.Uri)).CreateChannel();
        }

        /// <summary>
        /// Parses the stored endpoint XML and rebuilds the client configuration from the metadata
        /// served there.
        /// </summary>
        private static void PrepareConfigurationServiceClient(string serverEndpoint)
        {
            EndpointAddress controllerEndpoint;
            using (var reader = XmlReader.Create(new StringReader(serverEndpoint)))
            {
                controllerEndpoint = EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
            }

            var metadataSet = new MetadataSet();
            foreach (var metadataSection in ResolveMetadata(controllerEndpoint))
            {
                metadataSet.MetadataSections.Add(metadataSection);
            }

            SaveConfiguration(metadataSet);
        }

        /// <summary>
        /// Rewrites the system.serviceModel section of the running executable's configuration from
        /// the metadata. The group is removed first, so nothing from an earlier run mixes with the
        /// new entries.
        /// </summary>
        private static void SaveConfiguration(MetadataSet metadataSet)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.SectionGroups.Remove(ServiceModelSectionGroup);

            var generator = new ServiceContractGenerator(configuration);
            var importer = new WsdlImporter(metadataSet);

            var contracts = importer.ImportAllContracts();
            var bindings = importer.ImportAllBindings();
            var endpoints = importer.ImportAllEndpoints();

            // Generation runs in the order contracts, bindings, endpoints.
            foreach (var contract in contracts)
            {
                generator.GenerateServiceContractType(contract);
            }

            string binding, bindingConfigurationName;
            foreach (var item in bindings)
            {
                generator.GenerateBinding(item, out binding, out bindingConfigurationName);
            }

            ChannelEndpointElement endpointSettings;
            // net.pipe endpoints are left out of the written configuration.
            foreach (var endpoint in endpoints.Where(endpoint => endpoint.Address.Uri.Scheme != "net.pipe"))
            {
                generator.GenerateServiceEndpoint(endpoint, out endpointSettings);

                // A contract named by the short ControllerService type name is rewritten to its
                // full, namespace-qualified name.
                if (endpointSettings.Contract == typeof(ControllerService).Name)
                {
                    endpointSettings.Contract = typeof(ControllerService).FullName;
                }
            }

            // The two refreshes make later reads in this process see the new bindings and client
            // sections instead of cached ones.
            configuration.Save(ConfigurationSaveMode.Minimal);

            ConfigurationManager.RefreshSection(BindingsSection);
            ConfigurationManager.RefreshSection(ClientSection);
        }

        /// <summary>
        /// Writes the endpoint as WS-Addressing 1.0 XML into memory and decodes it as UTF-8. The
        /// writer is disposed before ToArray, so all of its output has been flushed.
        /// </summary>
        public static string SerializeToString(EndpointAddress endpoint)
        {
            var builder = new MemoryStream();
            using (var writer = XmlWriter.Create(builder))
            {
                if (writer != null)
                    endpoint.WriteTo(AddressingVersion.WSAddressing10, writer);
            }
            return Encoding.UTF8.GetString(builder.ToArray());
        }

        #endregion
    }
}
