using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Base class for the contexts of operations that needs to be audited.
    /// </summary>
    [Serializable]
    public abstract class AuditOperationContext
    {
        /// <summary>
        /// Gets or sets the audit action type.
        /// </summary>
        public AuditActionType ActionType { get; set; }

        /// <summary>
        /// Gets or sets the audit details.
        /// </summary>
        public string Details { get; set; }
    }
}
