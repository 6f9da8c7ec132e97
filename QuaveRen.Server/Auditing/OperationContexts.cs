using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a user operation context
    /// </summary>
    [Serializable]
    public class UserOperationContext : AuditOperationContext
    {
        /// <summary>
        /// May hold a report or model resource, whose constructors preset ResourceType.
        /// </summary>
        public AuditResourceInfo ResourceInfo { get; set; }
        public AuditOperationInfo OperationInfo { get; set; }
    }

    /// <summary>
    /// Represents the service invoke operation context
    /// </summary>
    [Serializable]
    public class ServiceOperationContext : AuditOperationContext
    {
        /// <summary>
        /// Unlike RequestOperationContext, no client or server address is captured here.
        /// </summary>
        public string User { get; set; }
        public AuditRequestSource RequestSource { get; set; }
    }
}
