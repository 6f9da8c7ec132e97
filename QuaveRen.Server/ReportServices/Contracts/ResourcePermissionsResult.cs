using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Returns a collection of permissions a user or group can have for a specific resource.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ResourcePermissionsResult : Result
    {
        /// <summary>
        /// Is a value indicating whether the context user is owning the report.
        /// </summary>
        [DataMember]
        public bool IsOwner { get; set; }

        /// <summary>
        /// An array of permissions the user or group can have for a specific resource.
        /// </summary>
        [DataMember]
        public PermissionRecord[] Permissions { get; set; }
    }

    /// <summary>
    /// A group or user permission for a specific resource record.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class PermissionRecord
    {
        /// <summary>
        /// An actual user or group name.
        /// </summary>
        [DataMember]
        public string Role { get; set; }

        /// <summary>
        /// An actual value of the permission. Accepts combination of <see cref="Permissions"/> constants.
        /// </summary>
        [DataMember]
        public byte Permission { get; set; }

        /// <summary>
        /// Is a value indicating whether the user is a member of the group.
        /// </summary>
        [DataMember]
        public bool IsMember { get; set; }

        /// <summary>
        /// Is a value indicating whether the group and user permissions can be changed.
        /// </summary>
        [DataMember]
        public bool IsReadOnly { get; set; }
    }
}
