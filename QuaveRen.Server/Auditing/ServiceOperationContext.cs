using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a context of an operation that not related to a resource.
    /// </summary>
    [Serializable]
    public class ServiceOperationContext : AuditOperationContext
    {
        /// <summary>
        /// Gets or sets the name of the user related with the request.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the source of the request.
        /// </summary>
        public AuditRequestSource RequestSource { get; set; }
    }
}
