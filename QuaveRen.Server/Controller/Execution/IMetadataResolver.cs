/*
 * Returns the WCF MetadataSection set resolved for a given EndpointAddress.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace QuaveRen.Server.Controller.Execution
{
    internal interface IMetadataResolver
    {
        IEnumerable<MetadataSection> Resolve(EndpointAddress endpoint);
    }
}
