using System;

namespace QuaveRen.Server.Management
{
    /// <summary>
    /// Describes an item related to a role.
    /// </summary>
    internal sealed class RelatedItemContract
    {
        /// <summary>
        /// Gets the name of a related item.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the type of a related items.
        /// </summary>
        public string Type { get; set; }
    }
}
