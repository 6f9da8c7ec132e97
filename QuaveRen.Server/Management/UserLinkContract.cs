namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Provides information about an user that is attached to a user.
    /// </summary>
    public sealed class UserLinkContract
    {
        /// <summary>
        /// Gets or sets a unique name of the user.
        /// </summary>
        /// <value>
        /// A unique name of the user.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this user is attached.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this user is attached; otherwise, <c>false</c>.
        /// </value>
        public bool IsAttached { get; set; }
    }
}
