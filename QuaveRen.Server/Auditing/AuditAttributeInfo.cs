using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// The auditing semantic attribute information.
    /// </summary>
    [Serializable]
    public class AuditAttributeInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditAttributeInfo"/> class.
        /// </summary>
        public AuditAttributeInfo()
        {
        }

        /// <summary>
        /// Gets or sets the name of the attribute. Example: The name of the attribute "FirstName".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the entity that attribute belongs to. Example: The parent entity "EntityName.FirstName".
        /// </summary>
        public string EntityName { get; set; }
    }
}
