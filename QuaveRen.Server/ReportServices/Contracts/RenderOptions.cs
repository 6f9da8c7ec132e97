using System.Runtime.Serialization;
using System.Collections.Generic;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Options for rendering a report.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class RenderOptions
    {
        /// <summary>
        /// Gets or sets the priniciple report export extesion. 
        /// </summary>
        [DataMember]
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the specific export settings for the main report.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ExtensionSettings { get; set; }

        /// <summary>
        /// The paramters to pass to the main report to drive it.
        /// </summary>
        [DataMember]
        public ReportParameter[] ReportParameters { get; set; }

        /// <summary>
        /// Gets or sets the report id.
        /// </summary>
        /// <value>The report id.</value>
        /// <remarks>
        /// <para>You should use one of the following properties to specify a report or a file you are going to use to export: 
        /// <see cref="ReportId"/>, <see cref="Name"/> or <see cref="QuaveRen.Server.ReportingServiceClientBase.DirectUploadFile(string,System.IO.Stream)"/>.</para>
        /// </remarks>
        [DataMember]
        public string ReportId { get; set; }

        /// <summary>
        /// Gets or sets the report name.
        /// </summary>
        /// <value>The report name.</value>
        /// <remarks>
        /// <para>You should use one of the following properties to specify a report or a file you are going to use to export: 
        /// <see cref="ReportId"/>, <see cref="Name"/> or <see cref="QuaveRen.Server.ReportingServiceClientBase.DirectUploadFile(string,System.IO.Stream)"/>.</para>
        /// </remarks>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Specifies the type of report (e. g. report, dashboard) to export.
        /// </summary>
        [DataMember]
        public Server.Documents.ReportType ReportType { get; set; }
    }
}
