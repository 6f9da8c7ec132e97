using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a resource info related to a report.
    /// </summary>
    [Serializable]
    public class ReportResourceInfo : AuditResourceInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportResourceInfo"/> class.
        /// </summary>
        public ReportResourceInfo()
        {
            // Fixes the resource type so the ResourceType column always reads Report for this
            // kind.
            ResourceType = AuditResourceType.Report;
        }

        /// <summary>
        /// Gets or sets the related semantic model info.
        /// </summary>
        public ModelResourceInfo RelatedModel { get; set; }
    }
}
