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
            var host = base.CreateServiceHost(constructorString, baseAddresses);

            host.RegisterCorsBehavior();
            return host;
        }
    }
}
