using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents an information of a report operation.
    /// </summary>
    [Serializable]
    public class ReportOperationInfo : AuditOperationInfo
    {
        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// Gets or sets the collection of semantic attributes used in the query model.
        /// </summary>
        public IEnumerable<AuditAttributeInfo> SemanticAttributes { get; set; }
    }
}
