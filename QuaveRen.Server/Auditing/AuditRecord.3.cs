using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// The audit record.
    /// </summary>
    [Serializable]
    public class AuditRecord
    {
        /// <summary>
        /// Gets or sets the Id of a request if not empty audit is being performing else otherwise.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the audit record.
        /// </summary>
        public AuditOperationContext OperationContext { get; set; }
    }
}
