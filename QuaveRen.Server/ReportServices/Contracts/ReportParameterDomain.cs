using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Enumerates types of report parameter domains.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/reportserver")]
    public enum ReportParameterDomain : byte
    {
        /// <summary>
        /// Obtains the list of static values obtained from configuration.
        /// </summary>
        [EnumMember] SpecifiedValues,
        /// <summary>
        /// Obtains all existing discrete values which a report parameter may take from database adapter.
        /// </summary>
        [EnumMember] SelectAll,
        /// <summary>
        /// Obtains an expression to compute a valid value (or range of values) on the fly.
        /// </summary>
        [EnumMember] AcceptingDynamicValues
    }
}
