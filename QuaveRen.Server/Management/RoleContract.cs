using QuaveRen.Server.Security;
using QuaveRen.Server.Validation;
using TeslaDb.Common;

namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Describes an environment user role.
    /// </summary>
    public sealed class RoleContract
    {
        /// <summary>
        /// Gets or sets the name of the role.
        /// </summary>
        /// <value>
        /// The name that identifies the role in the role manager.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets a value indicating whether the role is deletable.
        /// </summary>
        /// <value>
        /// <c>true</c> if the current role can be removed; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeletable { get; set; }

        /// <summary>
        /// Gets a value indicating whether the role can be used for permissions.
        /// </summary>
        /// <value>
        /// <c>true</c> if the permissions can be assigned; otherwise, <c>false</c>.
        /// </value>
        public bool IsEditable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the role is allowed to upload reports.
        /// </summary>
        public bool AllowReportUpload { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the role is allowed to create schedules.
        /// </summary>
        public bool AllowReportSchedule { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the role is allowed to assign system reserved tags.
        /// </summary>
        public bool AllowAssignSystemTags { get; set; }
 
        /// <summary>
        /// Gets a value indicating whether the role has related items.
        /// </summary>
        public bool HasRelatedItems { get; set; }
    }
}
