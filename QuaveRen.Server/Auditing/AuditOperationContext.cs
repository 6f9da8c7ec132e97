/*
 * Abstract serializable base for audit contexts, holding the action type and free-text details.
 */
using System;

namespace QuaveRen.Server.Auditing
{
    [Serializable]
    public abstract class AuditOperationContext
    {
        public AuditActionType ActionType { get; set; }
        public string Details { get; set; }
    }
}
