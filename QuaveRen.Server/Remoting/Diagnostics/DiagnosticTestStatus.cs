/*
 * Defines diagnostic test statuses as a WCF data contract with five serialized members; the extra
 * names below are aliases with no values of their own.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics {

    [DataContract( Namespace = "http://schemas.datadynamics.com/quaverenserver" )]
    public enum DiagnosticTestStatus {

        [EnumMember]
        Report,

        [EnumMember]
        Information,

        [EnumMember]
        Healthy,

        [EnumMember]
        Error,

        [EnumMember]
        Warning,

        /// <summary>
        /// Each alias shares its target's value, so, for example, Failed and Failure both equal
        /// Error.
        /// </summary>
        Passed = Healthy,
        Attention = Warning,
        Failed = Error,
        Failure = Error,
        Checking = Information,
        Unknown = Report,

    }

}
