/*
 * Result listing permissions on a resource: whether the caller is the owner, and one
 * PermissionRecord per role with its permission byte, membership and read-only flags.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ResourcePermissionsResult : Result
    {
        [DataMember]
        public bool IsOwner { get; set; }

        [DataMember]
        public PermissionRecord[] Permissions { get; set; }
    }

    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class PermissionRecord
    {
        [DataMember]
        public string Role { get; set; }

        /// <summary>
        /// Permission bits packed in a byte, the same width as ItemDescription.Permissions.
        /// </summary>
        [DataMember]
        public byte Permission { get; set; }

        [DataMember]
        public bool IsMember { get; set; }

        [DataMember]
        public bool IsReadOnly { get; set; }
    }
}
