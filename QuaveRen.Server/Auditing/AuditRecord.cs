/*
 * Serializable audit entry pairing an identifier with one operation context.
 */
using System;

namespace QuaveRen.Server.Auditing
{
    [Serializable]
    public class AuditRecord
    {
        public string Id { get; set; }
        public AuditOperationContext OperationContext { get; set; }
    }
}
