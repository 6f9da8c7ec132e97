using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace QuaveRen.Tests
{
    /// <summary>
    /// Mono's WCF leaves an open ambient transaction on the thread that opens a host with a metadata
    /// behavior, or a channel of NetTcpBinding; later database work on that thread enlists in it
    /// ("database is locked", "connections inside the same transaction"). Opened on a thread of
    /// their own, they leave it there.
    /// </summary>
    internal static class TestThreads
    {
        public static void Run(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
