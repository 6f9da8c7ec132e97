/*
 * Data-contract settings for file share distribution: file name, path, credentials and two
 * behavior enums. AuxiliaryConverter throws when either enum holds a value it does not map.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
    [Obsolete]
    public class FileShareDistribution : DistributionMethod
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public ExistingFileBehavior ExistingBehavior { get; set; }

        [DataMember]
        public FileExtensionBehavior ExtensionBehavior { get; set; }
    }
    
}
