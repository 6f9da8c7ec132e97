using QuaveRen.Server.Security;

namespace QuaveRen.Server.Runner.Executing
{
	/// <summary>
	/// Represents a user context for report
	/// </summary>
	public sealed class ReportUserContext
	{
		/// <summary>
		/// May be null, in which case GetValue always returns null.
		/// </summary>
		private readonly UserContext _userContext;

		internal ReportUserContext(UserContext userContext)
		{
			_userContext = userContext;
		}

		/// <summary>
		/// Gets the user context value.
		/// </summary>
		/// <param name="key">user context key</param>
		/// <returns>user context value</returns>
		public string GetValue(string key)
		{
			return _userContext?.GetValue(key);
		}
	}
}
