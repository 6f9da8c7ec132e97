namespace QuaveRen.Server.Management
{
    /// <summary>
    /// A class that represents a user in management assets end-point and management job end-point REST services.
    /// </summary>
    public sealed class UserContract
    {
        /// <summary>
        /// Gets or sets a value a value that indicates whether user account enabled.
        /// </summary>
        /// <value>
        /// A value that indicates whether user account enabled.
        /// </value>
        public bool Activity { get; set; }

        /// <summary>
        /// Gets or sets a value a value that indicates whether user account is locked.
        /// </summary>
        /// <value>
        /// A value that indicates whether user account is locked.
        /// </value>
        public bool IsLockedOut { get; set; }

        /// <summary>
        /// Gets or sets a name of the user.
        /// </summary>
        /// <value>
        /// A name of the user.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a description of the user.
        /// </summary>
        /// <value>
        /// A description of the user.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets email address of the user.
        /// </summary>
        /// <value>
        /// Email address of the user.
        /// </value>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this user account is deletable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this user account is deletable; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeletable { get; set; }
    }
}
