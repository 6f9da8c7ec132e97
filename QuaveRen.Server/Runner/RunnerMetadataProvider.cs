using System.ServiceModel;

namespace QuaveRen.Server.Runner
{
    /// <summary>
    /// Defines the base class for resolving an agent service address.
    /// </summary>
    public abstract class RunnerMetadataProvider
    {
        /// <summary>
        /// Defines values indicating service types of an agent.
        /// </summary>
        public enum Service
        {
            /// <summary>
            /// Service is used for requests from server.
            /// </summary>
            Runner,

            /// <summary>
            /// Service used for request during diagnostics.
            /// </summary>
            Diagnostics
        }

        /// <summary>
        /// When overridden in a derived class, resolve an Endpoint Address for a specified service type.
        /// </summary>
        /// <param name="service">Target service of the agent.</param>
        /// <returns>Endpoint address of target service.</returns>
        public abstract EndpointAddress Resolve(Service service);
    }
}
