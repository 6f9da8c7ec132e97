using System.IO;
#if !__MOBILE__
#endif
using QuaveRen.Server.Storage;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <summary>
    /// Represents a distribution channel that stores output in a file share.
    /// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
    public class FileShareDistribution : DistributionMethod
	{
        /// <summary>
        /// Name to save the file as.
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Path to save the file at.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Username to use for file access.
        /// </summary>
        [DataMember]
        public string User { get; set; }

        /// <summary>
        /// Password for file access.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Defines the behavior when incoming file already exists.
        /// </summary>
        [DataMember]
        public ExistingFileBehavior ExistingBehavior { get; set; }

        /// <summary>
        /// Defines the behavior with extension when appending timestamp to the file name.
        /// </summary>
        [DataMember]
        public FileExtensionBehavior ExtensionBehavior { get; set; }
	}
}
