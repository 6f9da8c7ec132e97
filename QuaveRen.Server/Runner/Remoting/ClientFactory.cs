/*
 * Creates controller service channels through the shared ServiceChannelFactory. Because the class
 * is serializable, an instance is copied by value into other app domains.
 */
using System;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Runner.Remoting
{
    [Serializable]
    internal class ClientFactory : IControllerFactory
    {
        public IControllerServiceChannel Create()
        {
            return ServiceChannelFactory<IControllerServiceChannel>.Create();
        }
    }
}
