using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents the operation data
    /// </summary>
    [Serializable]
    public abstract class AuditOperationInfo
    {
    }

    /// <summary>
    /// Represents the report operation data
    /// </summary>
    [Serializable]
    public class ReportOperationInfo : AuditOperationInfo
    {
        public string Parameters { get; set; }
        /// <summary>
        /// Nothing here assigns this, so it stays null until a caller sets it.
        /// </summary>
        public IEnumerable<AuditAttributeInfo> SemanticAttributes { get; set; }
    }

    /// <summary>
    /// Represents the rendering operation data
    /// </summary>
    [Serializable]
    public class RenderingOperationInfo : ReportOperationInfo
    {
        /// <summary>
        /// Printing declares its own RenderingFormat, so a printing record is not a
        /// RenderingOperationInfo.
        /// </summary>
        public string RenderingFormat { get; set; }
    }

    /// <summary>
    /// Represents the printing operation data
    /// </summary>
    [Serializable]
    public class PrintingOperationInfo : ReportOperationInfo
    {
        public string RenderingFormat { get; set; }
        /// <summary>
        /// Separate from AuditOperationContext.Details, which belongs to the surrounding context.
        /// </summary>
        public string Details { get; set; }
    }
}
