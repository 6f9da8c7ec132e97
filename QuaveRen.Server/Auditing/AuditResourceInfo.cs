using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents a base resource info.
    /// </summary>
    [Serializable]
    public class AuditResourceInfo
    {
        /// <summary>
        /// Gets or sets the resource Id.
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// Gets or sets the resource type.
        /// </summary>
        public AuditResourceType ResourceType { get; set; }
    }
}
