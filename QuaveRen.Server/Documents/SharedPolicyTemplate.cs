using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
	/// <summary>
	/// Represents an alias until policy provider is loaded.
	/// </summary>
	public sealed class SharedPolicyTemplate : Document
	{
		/// <summary>
		/// Gets or sets number of schedules referencing this shared policy template.
		/// </summary>
		public int ScheduleCount
		{
			// The setter does no range check; a new instance starts at zero and negative values
			// are accepted.
			get;
			set;
		}
	}
}
