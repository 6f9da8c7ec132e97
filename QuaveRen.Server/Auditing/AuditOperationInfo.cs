using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a base information of an operation.
    /// </summary>
    [Serializable]
    public abstract class AuditOperationInfo
    {
    }
}
