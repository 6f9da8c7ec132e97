/*
 * Creates a new controller service channel through ServiceChannelFactory on each Create call; the
 * type holds no state and is marked serializable.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using System;

    using QuaveRen.Server.Remoting;
    using QuaveRen.Server.Remoting.Controller;

    [Serializable]
    internal class ClientFactory : IControllerFactory
    {
        #region Public Methods and Operators

        public IControllerServiceChannel Create()
        {
            return ServiceChannelFactory<IControllerServiceChannel>.Create();
        }

        #endregion
    }
}
