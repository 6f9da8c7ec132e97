/*
 * Hosts a WCF service and, while opening, fills in the endpoints a plain SOAP client needs. For
 * every http or https base address it adds a BasicHttpBinding endpoint for the first implemented
 * contract, unless one already sits at that address. It then adds a metadata exchange endpoint
 * with HTTP(S) GET metadata enabled, and finally attaches a FlatWsdlBehavior to every endpoint.
 * The flattening step runs last so that endpoints added by the first two steps receive the
 * behavior too.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using QuaveRen.Server.Remoting;

namespace QuaveRen.Server.ReportControls.Servicing
{
    public class FlatWsdlServiceHost : ServiceHost
    {
        public FlatWsdlServiceHost()
        {
        }

        public FlatWsdlServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        public FlatWsdlServiceHost(object singeltonInstance, params Uri[] baseAddresses)
            : base(singeltonInstance, baseAddresses)
        {
        }

        protected override void OnOpening()
        {
            base.OnOpening();

            AddDefaultBindingEndpoints();
            AddMetadataBindingEndpoint();

            FlattenBehaviors();
        }

        #region Methods

        private void AddDefaultBindingEndpoints()
        {
            foreach (var address in BaseAddresses)
            {
                var scheme = address.Scheme;

                if (scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps)
                {
                    // Only the first implemented contract gets endpoints; with no contract, the
                    // address is skipped.
                    var contractDescription = ImplementedContracts.Values.FirstOrDefault();

                    if (contractDescription != null)
                    {
                        var endpoint =
                            Description.Endpoints.FirstOrDefault(x => Equals(x.Address.Uri, address));

                        // An existing endpoint at exactly this address is left alone only if it
                        // already uses BasicHttpBinding; otherwise a second endpoint is added
                        // beside it.
                        if ((endpoint == null) || !(endpoint.Binding is BasicHttpBinding))
                        {
                            // The binding takes the contract's namespace. Https addresses get
                            // transport security, while http addresses get none.
                            var binding = new BasicHttpBinding
                                              {
                                                  Namespace = contractDescription.Namespace,
                                                  Security =
                                                  {
                                                      Mode = scheme == Uri.UriSchemeHttps
                                                                 ? BasicHttpSecurityMode.Transport
                                                                 : BasicHttpSecurityMode.None
                                                  }
                                              };

                            binding.ExtendQuotas();

                            AddServiceEndpoint(contractDescription.ContractType, binding, address);
                        }
                    }
                }
            }
        }

        private void AddMetadataBindingEndpoint()
        {
            foreach (var address in BaseAddresses)
            {
                var scheme = address.Scheme;

                if (scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps)
                {
                    var endpoint = 
                        Description.Endpoints.FirstOrDefault(x => x.Contract.Name == "IMetadataExchange" && x.Address.Uri.Scheme == scheme);

                    // A metadata endpoint found for this scheme ends the whole method, so any
                    // later base addresses are not processed either.
                    if (endpoint != null)
                        return;

                    var isHttps = scheme == Uri.UriSchemeHttps;
                    var serviceBehavior = Description.Behaviors.Find<ServiceMetadataBehavior>();

                    if (serviceBehavior == null)
                    {
                        serviceBehavior = new ServiceMetadataBehavior();

                        Description.Behaviors.Add(serviceBehavior);
                    }

                    Binding binding;

                    if (isHttps)
                    {
                        serviceBehavior.HttpsGetEnabled = true;

                        binding = MetadataExchangeBindings.CreateMexHttpsBinding();
                    }
                    else
                    {
                        serviceBehavior.HttpGetEnabled = true;

                        binding = MetadataExchangeBindings.CreateMexHttpBinding();
                    }

                    // The relative address "mex" is resolved against the base address whose scheme
                    // matches the binding, so http and https each get their own metadata endpoint.
                    AddServiceEndpoint("IMetadataExchange", binding, "mex");
                }
            }
        }

        private void FlattenBehaviors()
        {
            foreach (var endpoint in Description.Endpoints)
            {
                // Every endpoint, including the metadata one, gets its own new FlatWsdlBehavior
                // instance.
                endpoint.Behaviors.Add(new FlatWsdlBehavior());
            }
        }
        #endregion
    }
}
