using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Enumerates server item types.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/reportserver")]
    public enum DescriptionType
    {
        /// <summary>
        /// Indicates that the catalog item is an QuaveRen report.
        /// </summary>
        [EnumMember] Report = 0,
        /// <summary>
        /// Indicates that the catalog item is a data model.
        /// </summary>
        [EnumMember] Model = 1,
        /// <summary>
        /// Indicates that the catalog item is a theme file in ZIP format.
        /// </summary>
        [EnumMember] Theme = 2,
        /// <summary>
        /// Indicates that the catalog item is a style file.
        /// </summary>
        [EnumMember] Style = 3,
        /// <summary>
        /// Indicates that the catalog item is an assembly.
        /// </summary>
        [EnumMember] Assembly = 4
    }
}
