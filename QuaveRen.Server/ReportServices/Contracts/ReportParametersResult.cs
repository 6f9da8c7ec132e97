using System.Runtime.Serialization;

using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Returns an array of parameters for the actual report in the <see cref="Parameters"/> property.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ReportParametersResult : Result
    {
        /// <summary>
        /// One entry per report parameter, with prompt, data type, default values and the hidden,
        /// multi-value, nullable and blank flags.
        /// </summary>
        [DataMember]
        public ReportParameterDescription[] Parameters { get; set; }
    }
}
