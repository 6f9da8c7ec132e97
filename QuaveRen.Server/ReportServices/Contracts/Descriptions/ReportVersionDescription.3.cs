using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
	/// <summary>
	/// Represents the report description.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
	public class ReportVersionDescription : ItemDescription
	{
		/// <summary>
		/// One saved version of a report, mapped to StorageType.ReportVersion. ReportId points to
		/// the report, and the inherited Id identifies this version item. Unlike ReportDescription,
		/// it carries no Description, ModelName, ClassName or IsBroken.
		/// </summary>
		public ReportVersionDescription() { }
		/// <summary>
		/// The report item's ID
		/// </summary>
		[DataMember]
		public string ReportId { get; set; }		
		/// <summary>
		/// Report version number.
		/// </summary>
		[DataMember]
		public int Version { get; set; }
		/// <summary>
		/// Type of report as stored in <see cref="ReportType"/> element of rdl file.
		/// </summary>
		[DataMember]
		public Documents.ReportType ReportType { get; set; }
		/// <summary>
		/// Comment for the most recent change saved.
		/// </summary>
		[DataMember]
		public string Comment { get; set; }
		/// <summary>
		/// The model used as a data source.
		/// </summary>
		[DataMember]
		public string ModelId { get; set; }
		/// <summary>
		/// The report model version number.
		/// </summary>
		[DataMember]
		public int ModelVersion { get; set; }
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
	}
}
