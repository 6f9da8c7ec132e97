/*
 * Options for exporting a document by id: toggle history, interactivity state, target extension
 * and settings for that extension.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ExportOptions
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

        [DataMember]
        public string Extension { get; set; }

        /// <summary>
        /// Key-value settings for the chosen Extension; null unless set.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtensionSettings { get; set; }
    }
}
