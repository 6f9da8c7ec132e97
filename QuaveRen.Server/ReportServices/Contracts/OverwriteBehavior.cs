using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Enumerates types of server behavior on overwriting an existing catalog item when adding a new item with the same name.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/reportserver")]
    public enum OverwriteBehavior
    {
        /// <summary>
        /// Indicates that the previously created catalog item should be replaced with a new item.
        /// </summary>
        [EnumMember] ReplaceExisting = 0,
        /// <summary>
        /// Indicates that the request should add a copy of an existing catalog item with
        /// a unique name.
        /// </summary>
        [EnumMember] CreateNew = 1
    }
}
