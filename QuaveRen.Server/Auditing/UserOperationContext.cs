using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a context of an operation that is related to a resource.
    /// </summary>
    [Serializable]
    public class UserOperationContext : AuditOperationContext
    {
        /// <summary>
        /// Gets or sets the related resource info.
        /// </summary>
        public AuditResourceInfo ResourceInfo { get; set; }

        /// <summary>
        /// Gets or sets the info related to this request.
        /// </summary>
        public AuditOperationInfo OperationInfo { get; set; }
    }
}
