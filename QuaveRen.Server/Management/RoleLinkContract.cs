namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Exposes members for the role links with environment user.
    /// </summary>
    public sealed class RoleLinkContract
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the role is attached.
        /// </summary>
        public bool IsAttached { get; set; }
    }
}
