using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Current state of a stored report, mapped to StorageType.Report. Model fields describe the
    /// data model the report uses, and ModelPermissions is kept apart from the report's own
    /// Permissions.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ReportDescription : ItemDescription
    {
        public ReportDescription() {}
        /// <summary>
        /// Report version number.
        /// </summary>
        [DataMember]
        public int Version { get; set; }
        /// <summary>
        /// Type of report as stored in <see cref="ReportType"/> element of rdl file.
        /// </summary>
        [DataMember]
        public ReportType ReportType { get; set; }
        /// <summary>
        /// Description of the report; may be set null.
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// Comment for the most recent change saved.
        /// </summary>
        [DataMember]
        public string LastChangeComment { get; set; }
        /// <summary>
        /// The model used as a data source.
        /// </summary>
        [DataMember]
        public string ModelId { get; set; }
        /// <summary>
        /// The data model name.
        /// </summary>
        [DataMember]
        public string ModelName { get; set; }
		/// <summary>
		/// The report model version number.
		/// </summary>
		[DataMember]
		public int ModelVersion { get; set; }
        /// <summary>
        /// The report model permissions.
        /// </summary>
        [DataMember]
        public byte ModelPermissions { get; set; }
		/// <summary>
		/// The flag representing the report is broken.
		/// </summary>
		[DataMember]
		public bool IsBroken { get; set; }
        /// <summary>
        /// The flag representing the report is parameterized.
        /// </summary>
        [DataMember]
        public bool IsParametrized { get; set; }
        /// <summary>
        /// The theme identifier.
        /// </summary>
        [DataMember]
        public string ThemeId { get; set; }
        /// <summary>
        /// The master report identifiers.
        /// </summary>
        [DataMember]
        public string[] MasterReportIds { get; set; }
        /// <summary>
        /// The subreport identifiers.
        /// </summary>
        [DataMember]
        public string[] SubreportIds { get; set; }

		/// <summary>
		/// The custom code assembly identifier.
		/// </summary>
		[DataMember]
		public string AssemblyResourceId { get; set; }

		/// <summary>
		/// The custom code class name.
		/// </summary>
		[DataMember]
		public string ClassName { get; set; }

        public override string ToString()
        {
            // When the bit with value 2 is clear in Permissions, the report shows as read-only.
            // For example, 5 (binary 101) gives IsReadOnly true and 6 (binary 110) gives false.
            var isReadOnly = (Permissions & 2) == 0;
            // Extends the base format with the read-only flag, ReportType and IsParametrized.
            // Dates are again shown in local time.
            return string.Format("{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3}; IsReadOnly:{4}; ReportType:{5}; IsParametrized:{6}}}",
                Id??"<null>", Name ?? "<null>", CreationDate.ToLocalTime(), ModifiedDate.ToLocalTime(), isReadOnly, ReportType, IsParametrized);
        }
    }
}
