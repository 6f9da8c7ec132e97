using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;

namespace QuaveRen.Server.ReportControls.Servicing
{
    public class ReportServiceHostFactory : WebScriptServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // The service type is resolved as ASP.NET resolves the .svc file's service (Mono's
            // ServiceHostFactory leaves the base overload unimplemented).
            var host = CreateServiceHost(System.Web.Compilation.BuildManager.GetType(constructorString, true), baseAddresses);

            host.RegisterCorsBehavior();
            return host;
        }
    }
}
