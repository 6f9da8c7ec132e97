using System.Runtime.Serialization;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuaveRen.Server.Storage
{
	/// <summary>
	/// This class is a part of SharedPolicy and should be used to store execution properties.
	/// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public class SharedPolicyTemplateData
	{
		/// <summary>
		/// RecurrenceSet of an execution.
		/// </summary>
		[DataMember]
		public RecurrenceSet RecurrenceSet { get; set; }
		
		/// <summary>
		/// CachePolicy of an execution. 
		/// </summary>
		[DataMember]
		public CachePolicy CachePolicy { get; set; }

		/// <summary>
		/// DistributionMethod of an execution. For Snapshot includes rendering format. 
		/// </summary>
		[DataMember]
		public DistributionMethod DistributionMethod { get; set; }

		/// <summary>
		/// Rendering format to be used for generated document. 
		/// </summary>
		[DataMember]
		public string RenderingFormat { get; set; }

		/// <summary>
		/// Printing options for rendering to printer.
		/// </summary>
		[DataMember]
		public PrintingOptions PrinterOptions { get; set; }

		/// <summary>
		/// Type of the schedule to be used.
		/// </summary>
		[DataMember]
		[JsonConverter(typeof(StringEnumConverter))]
		public ScheduleType ScheduleType { get; set; }
	 }
}
