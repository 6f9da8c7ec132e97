/*
 * Converts a DescriptionType value to the matching Server.StorageType with one switch, so a caller
 * holding a description kind can find which storage kind it belongs to.
 */
namespace QuaveRen.Server.ReportServices.Contracts
{
    internal static class DescriptionTypeExtensions
    {
        public static Server.StorageType ToStorageType(this DescriptionType value)
        {
            switch (value)
            {
                case DescriptionType.Model:
                    return Server.StorageType.Smdl;
                case DescriptionType.Report:
                    return Server.StorageType.Report;
                case DescriptionType.Style:
                    return Server.StorageType.Style;
                case DescriptionType.Theme:
                    return Server.StorageType.Theme;
                case DescriptionType.Assembly:
                    return Server.StorageType.Resource;
                // Any other value, such as an enum value cast from an integer with no named
                // member, throws NotSupportedException instead of falling back to a default
                // storage type.
                default:
                    throw new System.NotSupportedException($"Description type {value} is not supported.");
            }
        }
    }
}
