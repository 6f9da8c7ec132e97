namespace QuaveRen.Server.Implementation
{
	using QuaveRen.Server.Caching;
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Contains properties describing cache policy.
	/// </summary>
	public class CachePolicy : ICachePolicy
	{
		/// <summary>
		/// Gets or sets the priority.
		/// </summary>
		/// <value>
		/// The priority.
		/// </value>
		public CacheItemPriority Priority
		{
			// Unset, this takes the CacheItemPriority member with value zero.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the expiration.
		/// </summary>
		/// <value>
		/// The expiration.
		/// </value>
		public IExpirationRule Expiration
		{
			// Stays null until assigned, because no default rule is created here.
			get;
			set;
		}
	}
}
