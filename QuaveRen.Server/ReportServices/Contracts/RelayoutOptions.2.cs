using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Carries the same DocumentId and InteractivityState as ExportOptions, but without a target
    /// extension or settings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class RelayoutOptions
    {
        public RelayoutOptions()
        {
        }
        /// <summary>
        /// The document identifier.
        /// </summary>
        [DataMember]
        public string DocumentId { get; set; }
        /// <summary>
        /// The interactivity state of a report.
        /// </summary>
        [DataMember]
        public string[] InteractivityState { get; set; }
    }
}
