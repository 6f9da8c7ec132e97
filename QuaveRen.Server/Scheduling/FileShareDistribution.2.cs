/*
 * Describes a file share distribution as a data contract derived from DistributionMethod: a target
 * file name and path, credentials, and behaviors for an existing file and for the extension.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Scheduling
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public class FileShareDistribution : DistributionMethod
    {
        [DataMember] public string FileName { get; set; }
        [DataMember] public string Path { get; set; }
        [DataMember] public string User { get; set; }
        [DataMember] public string Password { get; set; }
        /// <summary>
        /// Both behaviors are enums, so an absent element deserializes to their zero value.
        /// </summary>
        [DataMember] public ExistingFileBehavior ExistingBehavior { get; set; }
        [DataMember] public FileExtensionBehavior ExtensionBehavior { get; set; }
    }
}
