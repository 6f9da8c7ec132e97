using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
	[DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
	public sealed class SemanticModelVersionDescription : ItemDescription
	{
		/// <summary>
		/// Maps to StorageType.ModelVersion. Both Version and Comment are required when
		/// deserializing.
		/// </summary>
		public SemanticModelVersionDescription() { }

		/// <summary>
		/// The report model version.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int Version { get; set; }
		/// <summary>
		/// The comment for the most recent change saved.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string Comment { get; set; }
	}
}
