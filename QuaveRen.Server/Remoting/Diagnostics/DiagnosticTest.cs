/*
 * Holds one check's result as a data contract. The constructors set all four members, and the
 * public setters allow the values to change after construction.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// The outcome of one diagnostic check: its status, what was checked and the details.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class DiagnosticTest : DiagnosticItem
    {
        /// <summary>
        /// Passing string.Empty means HelpCode is not null when this shorter constructor is used.
        /// </summary>
        public DiagnosticTest(DiagnosticTestStatus status, DiagMessage description, Detail detail)
            : this(status, description, detail, string.Empty)
        {
        }

        public DiagnosticTest(DiagnosticTestStatus status, DiagMessage description, Detail detail, string helpCode)
        {
            Status = status;
            Description = description;
            Detail = detail;
            HelpCode = helpCode;
        }

        [DataMember]
        public DiagnosticTestStatus Status { get; set; }

        [DataMember]
        public DiagMessage Description { get; set; }

        [DataMember]
        public Detail Detail { get; set; }

        [DataMember]
        public string HelpCode { get; set; }
    }
}
