using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Transactions;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Makes WCF clients of an agent's services: the contract's endpoint is found in the metadata
    /// the agent publishes (the runner's or the diagnostic service's exchange endpoint of its
    /// registration), resolved once per agent and contract. Where the metadata cannot be read or
    /// imported, the service is taken to listen at its exchange address without the trailing
    /// "/mex", with the binding its scheme names.
    /// </summary>
    internal sealed class AgentClientFactory<TResolver> : IAgentClientFactory
        where TResolver : IMetadataResolver, new()
    {
        private const string MexSuffix = "/mex";

        private readonly IAgentRegistry _registry;
        private readonly ConcurrentDictionary<Tuple<Guid, Type>, ServiceEndpoint> _endpoints = new ConcurrentDictionary<Tuple<Guid, Type>, ServiceEndpoint>();

        /// <summary>
        /// The agents' configuration file (Settings.AgentConfiguration) is checked by the
        /// diagnostics; clients come from the agents' metadata.
        /// </summary>
        public AgentClientFactory(IAgentRegistry registry, string configurationPath)
        {
            if (registry == null)
                throw new ArgumentNullException("registry");

            _registry = registry;
            ConfigurationPath = configurationPath;
        }

        public string ConfigurationPath { get; private set; }

        public TClient Create<TClient>(Guid id) where TClient : class
        {
            var endpoint = _endpoints.GetOrAdd(Tuple.Create(id, typeof(TClient)), key => Resolve(key.Item1, key.Item2));
            return new ChannelFactory<TClient>(endpoint.Binding, endpoint.Address).CreateChannel();
        }

        private ServiceEndpoint Resolve(Guid id, Type clientType)
        {
            var registration = _registry.Query(registrations => registrations.FirstOrDefault(x => x.Id == id));
            if (registration == null)
                throw new AgentIsNotRegisteredException();

            var mex = typeof(IDiagnosticService).IsAssignableFrom(clientType)
                ? registration.DiagnosticMexEndpoint
                : registration.RunnerMexEndpoint;
            if (mex == null)
                throw new InvalidOperationException(string.Format("Agent {0} has published no metadata address", id));

            var contract = ContractDescription.GetContract(clientType);
            ServiceEndpoint endpoint = null;
            var ambient = Transaction.Current;
            try
            {
                endpoint = new WsdlImporter(new MetadataSet(new TResolver().Resolve(mex))).ImportAllEndpoints()
                    .FirstOrDefault(x => x.Contract.Name == contract.Name && x.Contract.Namespace == contract.Namespace);
            }
            catch (Exception e)
            {
                Diagnostics.DiagContext.Controller.TraceWarning(string.Format("Metadata of agent {0} at {1} could not be read: {2}", id, mex.Uri, e.Message));
            }
            finally
            {
                // Mono's exchange binding for http (WSHttpBinding) has the transaction-flow element,
                // which leaves an open ambient transaction on the thread that opens its channel: the
                // audit and storage work done later on this pool thread would enlist in it and never
                // be committed.
                Transaction.Current = ambient;
            }

            return endpoint ?? FromExchangeAddress(contract, mex.Uri);
        }

        private static ServiceEndpoint FromExchangeAddress(ContractDescription contract, Uri mex)
        {
            var address = mex.AbsoluteUri;
            if (address.EndsWith(MexSuffix, StringComparison.OrdinalIgnoreCase))
                address = address.Substring(0, address.Length - MexSuffix.Length);

            Binding binding;
            // net.tcp without security and without the transaction-flow element (which, under
            // Mono, leaves an ambient transaction on the thread that opens the channel).
            if (mex.Scheme == Uri.UriSchemeNetTcp)
                binding = new CustomBinding(new BinaryMessageEncodingBindingElement(), new TcpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue });
            else if (mex.Scheme == Uri.UriSchemeHttp)
                binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            else
                throw new NotSupportedException(string.Format("No binding is known for {0}", mex));

            return new ServiceEndpoint(contract, binding, new EndpointAddress(address));
        }
    }
}
