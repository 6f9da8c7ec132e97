using System;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    using Descriptions;

    /// <summary>
    /// Represents a description helper.
    /// </summary>
    public static class DescriptionExt
    {
        /// <summary>
        /// Gets a storage type.
        /// </summary>
        /// <param name="d">A description.</param>
        /// <returns>A storage type.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="d"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="d"/> is of unknown type.</exception>
        public static StorageType GetStorageType(this ItemDescription d)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }

            // Uses the runtime type rather than the declared one, so a ReportDescription passed as
            // an ItemDescription resolves to StorageType.Report.
            return ItemDescription.GetStorageType(d.GetType());
        }
    }
}
