namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Represents a policy that must be applied when report is ready for distribution.
	/// </summary>
	public interface IDistribution {
		/// <summary>
		/// Gets or sets distribution methods applied to a report.
		/// </summary>
		DistributionMethod[] Methods { get; set; }
	}
}
