using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Dispatcher;

namespace QuaveRen.Server.ReportControls.Servicing
{
    public sealed class FlatWsdlServiceHostFactory : ServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new FlatWsdlServiceHost(serviceType, baseAddresses);
        }

        /// <summary>
        /// Mono's ServiceHostFactory leaves this overload unimplemented: the .svc file's service
        /// type is resolved here as ASP.NET resolves it.
        /// </summary>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(System.Web.Compilation.BuildManager.GetType(constructorString, true), baseAddresses);
        }
    }
}
