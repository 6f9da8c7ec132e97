/*
 * A cancellation source derived from MarshalByRefObject, so other application domains reach it by
 * reference and their Cancel calls act on the one CancellationTokenSource living in this domain.
 */
using System;
using System.Threading;

namespace QuaveRen.Server.Runner
{
    public class InterAppDomainCancellable : MarshalByRefObject, ITokenSource, IDisposable
    {
        private readonly CancellationTokenSource cts;

        public InterAppDomainCancellable()
        {
            cts = new CancellationTokenSource();
        }

        public void Cancel()
        {
            // Calls after the first cancellation do nothing.
            if (cts != null && !cts.IsCancellationRequested)
            {
                cts.Cancel();
            }
        }

        public CancellationToken Token
        {
            get
            {
                return cts.Token;
            }
        }

        public void Dispose()
        {
            cts.Dispose();
        }
    }
}
