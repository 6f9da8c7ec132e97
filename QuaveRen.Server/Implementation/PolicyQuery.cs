using QuaveRen.Server.Scheduling;
using System.Linq.Expressions;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// A query for <see cref="IPolicy"/>.
    /// </summary>
    public class PolicyQuery<TResult> : IQuery<IPolicy, TResult>
    {
    }
}
