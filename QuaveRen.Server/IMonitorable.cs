/*
 * Contract for a component that holds a MemoryMonitor, can be restarted with a reason, and is told
 * before it restarts.
 */
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server
{
    public interface IMonitorable
    {
        MemoryMonitor MemoryMonitor { get; set; }
        void Restart(string reason);
        void BeforeRestarted();
    }
}
