/*
 * A token source for work that cannot be cancelled: Token is always CancellationToken.None, which
 * never signals.
 */
using System;
using System.Threading;

namespace QuaveRen.Server.Runner
{
    public class InterAppDomainCancellableNone : MarshalByRefObject, ITokenSource
    {
        public CancellationToken Token
        {
            get
            {
                return CancellationToken.None;
            }
        }
    }
}
