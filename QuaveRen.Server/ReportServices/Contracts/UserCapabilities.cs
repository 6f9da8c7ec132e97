using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Represents a context user capaibilities.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class UserCapabilities
    {
        /// <summary>
        /// Gets a value indicating whether the context User is running on an evaluation product.
        /// </summary>
        [DataMember]
        public bool IsEvaluationVersion { get; set; }

        /// <summary>
        /// Gets a value indicating whether the context user has permission to design.
        /// </summary>
        [DataMember]
        public bool IsDesignPermitted { get; set; }

        /// <summary>
        /// Gets a value indicating whether the context user has permission to schedule.
        /// </summary>
        [DataMember]
        public bool IsSchedulePermitted { get; set; }

        /// <summary>
        /// Gets a value indicating whether the context user has administrator privilege.
        /// </summary>
        [DataMember]
        public bool HasAdminPrivileges { get; set; }

        /// <summary>
        /// Gets a context user's email.
        /// </summary>
        [DataMember]
        public string Email { get; set; }

    }
}
