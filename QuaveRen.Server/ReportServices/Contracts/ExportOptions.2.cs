using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Request to export a document to another format. ExtensionSettings holds only the settings to
    /// change, serialized as key and value pairs.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ExportOptions
    {
        public ExportOptions()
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
        /// <summary>
        /// The identifier of the document format / extension to export to.
        /// </summary>
        [DataMember]
        public string Extension { get; set; }
		/// <summary>
		/// The dictionary of the rendering extension settings to be modified.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> ExtensionSettings { get; set; }
    }
}
