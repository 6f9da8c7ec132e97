using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Provides method to retrieve the metadata sections of a specified service endpoint.
    /// </summary>
    internal interface IMetadataResolver
    {
        /// <summary>
        /// Resolves the metadata sections for the specified endpoint address.
        /// </summary>
        /// <param name="endpoint">Endpoint address to resolve.</param>
        /// <returns>Metadata sections for the specified endpoint address.</returns>
        IEnumerable<MetadataSection> Resolve(EndpointAddress endpoint);
    }
}
