namespace QuaveRen.Server.Implementation
{
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Toolkit distribution object.
	/// </summary>
	public class Distribution : IDistribution
	{
		/// <summary>
		/// Gets or sets the methods.
		/// </summary>
		/// <value>
		/// The methods.
		/// </value>
		public DistributionMethod[] Methods
		{
			// Stays null until assigned, unlike the collections the task constructors create.
			get;
			set;
		}
	}
}
