/*
 * Supplies ReportUserContext instances built around one stored UserContext, and null for any other
 * requested type.
 */
using System;
using QuaveRen.Server.Security;
using GrapeCity.QuaveRen.Expressions.Remote;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal sealed class ReportUserContextFactory : IInstanceFactory
    {
        private readonly UserContext _userContext;

        public ReportUserContextFactory(UserContext userContext)
        {
            _userContext = userContext;
        }

        #region Implementation of IInstanceFactory

        public object CreateInstance(Type type)
        {
            // Any type other than exactly ReportUserContext, including subclasses, gets null; each
            // match gets a new instance.
            if (type != typeof(ReportUserContext))
            {
                return null;
            }

            return new ReportUserContext(_userContext);
        }

        #endregion
    }
}
