using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	/// Contains printing options.
	/// </summary>
	[Serializable]
	public sealed class PrintingOptions
	{
		/// <summary>
		/// Identifies the target printer. If empty, then the program should choose the printer by itself. 
		/// </summary>
		public string PrinterId { get; set; }
		/// <summary>
		/// Specifies whether to print in color or monochrome depending on printer capabilities.
		/// <c>true</c> if the printer supports color printing; <c>false</c> if the printer does not support color printing.
		/// </summary>
		public bool? Color { get; set; }
		/// <summary>
		/// Specifies the duplex printing status.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public TwoSidedPrinting? TwoSided { get; set; }
		/// <summary>
		/// Specifies whether to print in landscape orientation.
		/// </summary>
		public bool? Landscape { get; set; }
		/// <summary>
		/// Specifies the number of copies.
		/// </summary>
		public short? Copies { get; set; }
		/// <summary>
		/// Specifies the name of paper.
		/// </summary>
		public string PaperName { get; set; }
		/// <summary>
		/// Specifies the name of paper source.
		/// </summary>
		public string PaperSourceName { get; set; }
	}
}
