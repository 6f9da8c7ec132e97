using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents the source of the operation
    /// </summary>
    [Serializable]
    public class AuditResourceInfo
    {
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        /// <summary>
        /// Base instances keep the enum default unless this is set.
        /// </summary>
        public AuditResourceType ResourceType { get; set; }
    }

    /// <summary>
    /// Represents the report resource source of the operation
    /// </summary>
    [Serializable]
    public class ReportResourceInfo : AuditResourceInfo
    {
        public ReportResourceInfo()
        {
            // Fixed at construction, but the public setter can still change it later.
            ResourceType = AuditResourceType.Report;
        }

        /// <summary>
        /// Links the report to its data model; null when none is assigned.
        /// </summary>
        public ModelResourceInfo RelatedModel { get; set; }
    }

    /// <summary>
    /// Represents the model resource source of the operation
    /// </summary>
    [Serializable]
    public class ModelResourceInfo : AuditResourceInfo
    {
        public ModelResourceInfo()
        {
            ResourceType = AuditResourceType.Model;
        }

        public string ModelVersion { get; set; }
    }
}
