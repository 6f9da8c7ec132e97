using System;
using System.ServiceModel;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The host of the server's own .svc files (DesignerService.svc, ReportService.svc): a plain
    /// ServiceHost that web.config configures. Each .svc names its factory: Mono's .svc handler
    /// keeps the factory of the last .svc it read that names one and gives it to one that names
    /// none (after example/ReportService.svc, a script host that cannot open the SOAP endpoint).
    /// </summary>
    public sealed class ServiceHostFactory : System.ServiceModel.Activation.ServiceHostFactory
    {
        /// <summary>Mono's ServiceHostFactory leaves this overload unimplemented.</summary>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(System.Web.Compilation.BuildManager.GetType(constructorString, true), baseAddresses);
        }
    }
}
