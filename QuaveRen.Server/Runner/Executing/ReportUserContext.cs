using QuaveRen.Server.Security;

namespace QuaveRen.Server.Runner.Executing
{

    /// <summary>
    /// Provides an access to the user context parameters to the code in the scripted report.
    /// </summary>
    public sealed class ReportUserContext
    {
        internal ReportUserContext(UserContext userContext)
        {
            _userContext = userContext;
        }

        public string GetValue(string key)
        {
            // Without a user context every key reads as null. Only single values are exposed to
            // report scripts.
            return _userContext == null ? null : _userContext.GetValue(key);
        }

        private readonly UserContext _userContext;
    }

}
