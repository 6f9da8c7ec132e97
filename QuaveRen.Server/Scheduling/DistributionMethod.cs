using QuaveRen.Server.Execution;
using QuaveRen.Server.Storage;
using System.Runtime.Serialization;
using QuaveRen.Server;

namespace QuaveRen.Server.Scheduling
{
    /// <summary>
    /// Defines a distribution channel for an execution output.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    [KnownType(typeof(DistributionChain))]
    [KnownType(typeof(EMailDistribution))]
    [KnownType(typeof(FileShareDistribution))]
    public class DistributionMethod
    {
    }

    /// <summary>
    /// Represents a chain of distribution channels.
    /// </summary>
    [DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    public class DistributionChain : DistributionMethod
    {
        /// <summary>
        /// Collection of distribution channels.
        /// </summary>
        [DataMember]
        public DistributionMethod[] Items { get; set; }
    
    }
}
