/*
 * Maps a DescriptionType value to the StorageType it is kept under, as an extension method on the
 * enum.
 */
namespace QuaveRen.Server.ReportServices.Contracts
{
    internal static class DescriptionTypeExtensions
    {

        public static StorageType ToStorageType(this DescriptionType value)
        {

            switch (value)
            {
                case DescriptionType.Model:
                    return StorageType.Smdl;
                case DescriptionType.Report:
                    return StorageType.Report;
                case DescriptionType.Style:
                    return StorageType.Style;
                case DescriptionType.Theme:
                    return StorageType.Theme;
                // Assembly maps to StorageType.Resource here, while ItemDescription.GetStorageType
                // maps AssemblyDescription to StorageType.Assembly.
                case DescriptionType.Assembly:
                    return StorageType.Resource;
                // Any value not listed, including an integer cast to the enum, throws
                // NotSupportedException with the value in its message.
                default:
                    throw new System.NotSupportedException(string.Format("Description type {0} is not supported.", value));
            }
        }
    }
}
