using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Newtonsoft.Json;

namespace QuaveRen.Server.Remoting
{
    /// <summary>
    /// The method of the creation of the WCF channels.
    /// </summary>
    public static class ServiceChannelFactory<TServiceChannel>
        where TServiceChannel : IClientChannel
    {
        /// <summary>
        /// Creates the WCF channel.
        /// </summary>
        public static TServiceChannel Create()
        {
            return Create("*");
        }

        /// <summary>
        /// Creates the WCF channel.
        /// </summary>
        public static TServiceChannel Create(string endpointConfigurationName)
        {
            var channelFactory = new ChannelFactory<TServiceChannel>(endpointConfigurationName);

            BindingExtension.ExtendQuotas(channelFactory.Endpoint.Binding);

            return channelFactory.CreateChannel();
        }

        /// <summary>
        /// Creates the WCF channel.
        /// </summary>
        public static TServiceChannel Create(Binding binding, EndpointAddress remoteAddress)
        {
            var channelFactory = new ChannelFactory<TServiceChannel>(binding, remoteAddress);

            BindingExtension.ExtendQuotas(channelFactory.Endpoint.Binding);

            return channelFactory.CreateChannel();
        }
    }

}
