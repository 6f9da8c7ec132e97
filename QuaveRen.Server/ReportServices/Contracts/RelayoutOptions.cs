/*
 * Options for laying out a document again by id, with toggle history and interactivity state; it
 * matches the first three members of ExportOptions, without extension settings.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class RelayoutOptions
    {
        [DataMember]
        public string DocumentId { get; set; }

        [DataMember]
        public uint[] ToggleHistory { get; set; }

        /// <summary>
        /// The interactivity state of a report.
        /// </summary>
        [DataMember]
        public string[] InteractivityState { get; set; }
    }
}
