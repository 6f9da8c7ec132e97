/*
 * Adds the given user context to a section report as the named item "UserContext", wrapped in a
 * ReportUserContext.
 */
using QuaveRen.Server.Security;
using GrapeCity.QuaveRen;

namespace QuaveRen.Server.Runner.Executing.AR
{
    internal static class ReportExtension
    {
        public static void RegisterUserContext(this SectionReport report, UserContext userContext)
        {
            System.Collections.Specialized.NameValueCollection userVariables = null;

            if (userContext != null)
            {
                userVariables = new System.Collections.Specialized.NameValueCollection();
                foreach (var userVariableName in userContext.Keys)
                {
                    userVariables.Add(userVariableName, userContext.GetValue(userVariableName));
                }
            }

            // The item is added even when userContext is null, in which case the wrapper receives
            // null.
            report.AddNamedItem("UserContext", new ReportUserContext(userContext));
        }
    }
}
