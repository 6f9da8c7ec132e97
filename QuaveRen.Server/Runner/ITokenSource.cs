/*
 * Exposes a cancellation token for callers to observe.
 */
using System.Threading;

namespace QuaveRen.Server.Runner
{
    public interface ITokenSource
    {
        CancellationToken Token { get; }
    }
}
