/*
 * Builds WCF channels for the designer service and the report service, chosen by contract type.
 * Create looks the requested type up in a static table that the static constructor fills, so only
 * the two registered channel types are accepted. Each builder first tries an endpoint taken from
 * configuration. If that throws, it builds a channel to the remote address with a fixed .svc file
 * name and an unsecured binding.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Web;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.ReportControls.Servicing;
using QuaveRen.Server.ReportServices.Runtime;
using QuaveRen.Server.Scheduling;
using VirtualPathUtility = System.Web.VirtualPathUtility;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// The method of the creation of the service WCF channels for service and designer accordingly.
    /// </summary>
    internal static class ServiceClientFactory
    {
        private const string DesignerServicePath = "DesignerService.svc";
        private const string ReportServicePath = "ReportService.svc";

        static ServiceClientFactory()
        {
            Constructors = new Dictionary<Type, Func<RemoteEndpoint, object>>
                               {
                                   { typeof(IDesignerServiceChannel), CreateDesignerServiceClient },
                                   { typeof(IReportServiceChannel), CreateReportServiceClient }
                               };
        }

        /// <summary>
        /// Create WCF service channel.
        /// </summary>
        /// <typeparam name="T">The type of the channel.</typeparam>
        /// <param name="remoteEndpoint">The endpoint.</param>
        /// <returns>Returns WCF service channel</returns>
        public static T Create<T>(RemoteEndpoint remoteEndpoint)
        {
            // Any other type argument, including a base interface such as IClientChannel, is
            // rejected before the lookup.
            if (!Constructors.ContainsKey(typeof(T)))
            {
                throw new NotSupportedException("The specified client not supported.");
            }
            return (T)Constructors[typeof(T)](remoteEndpoint);
        }

        /// <summary>
        /// Create the designer service channel.
        /// </summary>
        /// <param name="remoteEndpoint">The endpoint.</param>
        /// <returns>Designer service channel</returns>
        private static IDesignerServiceChannel CreateDesignerServiceClient(RemoteEndpoint remoteEndpoint)
        {
            try
            {
                // The wildcard configuration name takes the endpoint configured for this contract;
                // remoteEndpoint is not used on this path.
                return ServiceChannelFactory<IDesignerServiceChannel>.Create();
            }
            catch
            {
                // This fallback runs on any exception from the configured attempt, such as a
                // missing endpoint configuration.
                var serviceAddress = new EndpointAddress(
                    VirtualPathUtility.AppendTrailingSlash(remoteEndpoint.Address) + DesignerServicePath);

                return ServiceChannelFactory<IDesignerServiceChannel>.Create(
                    new BasicHttpBinding(BasicHttpSecurityMode.None), serviceAddress);
            }
        }

        /// <summary>
        /// Create the service channel.
        /// </summary>
        /// <param name="remoteEndpoint">The endpoint.</param>
        /// <returns>Report service channel</returns>
        private static IReportServiceChannel CreateReportServiceClient(RemoteEndpoint remoteEndpoint)
        {
            try
            {
                return ServiceChannelFactory<IReportServiceChannel>.Create();
            }
            catch
            {
                var serviceAddress = new EndpointAddress(
                    VirtualPathUtility.AppendTrailingSlash(remoteEndpoint.Address) + ReportServicePath);

                // Unlike the designer channel, which uses BasicHttpBinding, the report channel
                // uses WSHttpBinding; both have security turned off.
                return ServiceChannelFactory<IReportServiceChannel>.Create(
                    new WSHttpBinding(SecurityMode.None), serviceAddress);
            }
        }

        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<Type, Func<RemoteEndpoint, object>> Constructors;
    }
}
