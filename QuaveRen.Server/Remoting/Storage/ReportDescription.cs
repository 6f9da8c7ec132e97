#region Using directives
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents current report version information.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ReportDescription : Description
	{
		#region Public properties

		/// <summary>
		/// Gets or sets the type of the report.
		/// </summary>
        [DataMember(IsRequired = true)]
        public ReportType Type { get; set; }

		/// <summary>
		/// Gets or sets the current version.
		/// </summary>
        [DataMember]
        public int CurrentVersion { get; set; }

		/// <summary>
		/// Gets or sets the current description.
		/// </summary>
        [DataMember]
        public string CurrentDescription { get; set; }

        /// <summary>
        /// Gets or sets the last change comment.
        /// </summary>
        [DataMember]
        public string LastChangeComment { get; set; }

		/// <summary>
		/// Gets or sets the ID of the model associated with the report.
		/// </summary>
        [DataMember(IsRequired = true)]
        public string ModelId { get; set; }

		/// <summary>
		/// Gets or sets the model version number.
		/// Null indicates that the latest version is being used.
		/// </summary>
        [DataMember(IsRequired = true)]
        public int? ModelVersion { get; set; }

		/// <summary>
		/// Gets or sets the model name.
		/// </summary>
        [DataMember(IsRequired = true)]
        public string ModelName { get; set; }

		/// <summary>
		/// Gets or sets the ID of the theme associated with the report.
		/// </summary>
        [DataMember(IsRequired = true)]
        public int? ThemeId { get; set; }

		/// <summary>
		/// Gets a value indicating whether the report is parameterized.
		/// </summary>
        [DataMember(IsRequired = true)]
        public bool IsParametrized { get; set; }

		/// <summary>
		/// Gets or sets the IDs of the master reports.
		/// </summary>
        [DataMember]
        public string[] MasterReportIds { get; set; }

		/// <summary>
		/// Gets or sets the IDs of the subreports.
		/// </summary>
        [DataMember]
        public string[] SubreportIds { get; set; }

        /// <summary>
        /// Gets or sets the ID of the .NET assembly resource.
        /// </summary>
        [DataMember]
        public string AssemblyResourceId { get; set; }
        
		#endregion Public properties
	}
}
