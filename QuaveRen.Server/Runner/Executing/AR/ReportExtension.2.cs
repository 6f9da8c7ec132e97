using QuaveRen.Server.Scripting;
using QuaveRen.Server.Scripting.Implementation;
using QuaveRen.Server.Security;
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.AR
{
	/// <summary>
	/// Represents the SectionReport extension.
	/// </summary>
	internal static class ReportExtension
	{
		/// <summary>
		/// Adds UserContext variable to given report.
		/// </summary>
		/// <param name="report">The report.</param>
		/// <param name="userContext">The user context.</param>
		public static void RegisterUserContext(this SectionReport report, UserContext userContext)
		{
			// With a null user context the named item is still added, wrapping a null collection.
			System.Collections.Specialized.NameValueCollection coll = null;
			if (userContext != null)
			{
				coll = new System.Collections.Specialized.NameValueCollection();
				foreach (var key in userContext.Keys)
				{
					// NameValueCollection.Add appends, so repeated keys would be joined rather
					// than replaced.
					coll.Add(key, userContext.GetValue(key));
				}
			}
			// The item is registered under the name "UserContext", which is the name report
			// scripts use to reach it.
			report.AddNamedItem("UserContext", new ReportUserContext(coll));
		}
	}
}
