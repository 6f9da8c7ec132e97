using System;

namespace QuaveRen.Server.Storage
{
    /// <summary>
    /// Defines a unique key for a report.
    /// </summary>
    public struct ReportKey
    {
        public ReportKey(string id, int? version)
        {
            // Both null and empty ids throw ArgumentNullException; the version is stored unchecked
            // and may be null.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            Id = id;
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
}
