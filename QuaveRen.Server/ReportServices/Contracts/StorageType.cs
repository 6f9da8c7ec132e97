using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Defines storage types.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/reportserver")]
    public enum StorageType
    {
        /// <summary>
        /// Indicates that storage should manage SMDL files.
        /// </summary>
        [EnumMember] Smdl = 0,
        /// <summary>
        /// Indicates that storage should manage json (in binary format) files with draft version of model metadata.
        /// </summary>
        [EnumMember] ModelDraft = 1,
        /// <summary>
        /// Indicates that storage should manage report files.
        /// </summary>
        [EnumMember] Report = 2,
        /// <summary>
        /// Indicates that storage should manage ZIP files with custom themes.
        /// </summary>
        [EnumMember] Theme = 3,
        /// <summary>
        /// Indicates that storage should manage XML files with style definitions.
        /// </summary>
        [EnumMember] Style = 4,
        /// <summary>
        /// Indicates that storage should manage resource files used by reports and models.
        /// </summary>
        [EnumMember] Resource = 5,
        /// <summary>
        /// Indicates that storage should manage files uploaded from web.
        /// </summary>
        [EnumMember] UploadedFile = 6,
        /// <summary>
        /// Indicates that storage should manage TEMPLATE files with policy definitions.
        /// </summary>
        [EnumMember] SharedPolicyTemplate = 7,
        /// <summary>
        /// Indicates that storage should manage version of SMDL files.
        /// </summary>
        [EnumMember] ModelVersion = 8,
        /// <summary>
        /// Indicates that storage should manage version of report files.
        /// </summary>
        [EnumMember] ReportVersion = 9,
        /// <summary>
        /// Indicates that storage should manage assembly files.
        /// </summary>
        [EnumMember] Assembly = 10
    }
}
