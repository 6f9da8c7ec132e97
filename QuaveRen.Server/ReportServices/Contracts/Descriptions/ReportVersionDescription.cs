using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    using Documents;

    /// <summary>
    /// Represents a report version description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ReportVersionDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a report id.
        /// </summary>
        [DataMember]
        public string ReportId { get; set; }

        /// <summary>
        /// Gets or sets a report version id.
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets a report type. 
        /// </summary>
        /// <value>The report type.</value>
        [DataMember]
        public ReportType ReportType { get; set; }

        /// <summary>
        /// Gets or sets a version comment.
        /// </summary>
        [DataMember]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets a model id that is used by a report version.
        /// </summary> 
        [DataMember]
        public string ModelId { get; set; }

        /// <summary>
        /// Gets or sets a model version that is used by a report version.
        /// </summary>
        [DataMember]
        public int ModelVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is parameterized.
        /// </summary>
        /// <value><see langword="true" /> if is parameterized; otherwise, <see langword="false" />.</value>
        [DataMember]
        public bool IsParametrized { get; set; }

        /// <summary>
        /// Gets or sets the theme id.
        /// </summary>
        /// <value>The theme id.</value>
        [DataMember]
        public string ThemeId { get; set; }

        /// <summary>
        /// Gets or sets an array of master report ids in the same order as ids of the report's sub reports.
        /// </summary>
        [DataMember]
        public string[] MasterReportIds { get; set; }

        /// <summary>
        /// Gets or sets an array of sub report ids in the same order as ids of the report's master reports.
        /// </summary>
        [DataMember]
        public string[] SubreportIds { get; set; }

        /// <summary>
        /// Gets or sets an assembly resource id.
        /// </summary>
        /// <value>An assembly resource id.</value>
        [DataMember]
        public string AssemblyResourceId { get; set; }
    }
}
