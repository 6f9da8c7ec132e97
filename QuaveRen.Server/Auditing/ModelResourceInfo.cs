using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a resource info related to a semantic model.
    /// </summary>
    [Serializable]
    public class ModelResourceInfo : AuditResourceInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelResourceInfo"/> class.
        /// </summary>
        public ModelResourceInfo()
        {
            // Fixes the resource type so the ResourceType column always reads Model for this kind.
            ResourceType = AuditResourceType.Model;
        }

        /// <summary>
        /// Gets or sets the semantic model version.
        /// </summary>
        public string ModelVersion { get; set; }
    }
}
