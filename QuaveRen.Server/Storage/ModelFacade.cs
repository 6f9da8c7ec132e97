using System;

namespace QuaveRen.Server.Storage
{
    /// <summary>
    /// Defines a unique key for a model entry.
    /// </summary>
    public struct ModelKey
    {
        public ModelKey(string id, int? version)
        {
            // An empty id is rejected like a null one, and both raise ArgumentNullException.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            Id = id;
            // Version may be null, and no range is checked, so zero or negative values are kept.
            Version = version;
        }

        /// <summary>
        /// The id of the entry.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// The version of the entry.
        /// </summary>
        public readonly int? Version;
    }

    /// <summary>
    /// Defines a unique key for a model draft entry.
    /// </summary>
    public struct ModelDraftKey
    {
        public ModelDraftKey(string id, string name)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            Id = id;
            // Name is not checked and may be null or empty.
            Name = name;
        }

        /// <summary>
        /// Gets the draft id.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// Gets the draft name.
        /// </summary>
        public readonly string Name;
    }
}
