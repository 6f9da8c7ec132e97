/*
 * Supplies a ReportUserContext built from the stored user context when asked for exactly that
 * type, and null for any other type, derived ones included.
 */
using QuaveRen.Server.Security;
using GrapeCity.QuaveRen.Expressions.Remote;
using System;

namespace QuaveRen.Server.Runner.Executing.DDR
{
  internal sealed class ReportUserContextFactory : IInstanceFactory
  {
    private readonly UserContext _userContext;


    public ReportUserContextFactory(UserContext userContext)
    {
      _userContext = userContext;
    }

    public object CreateInstance(Type type)
    {
      if(type != typeof(ReportUserContext))
      {
        return null;
      }

      return new ReportUserContext(_userContext);
    }
  }
}
