/*
 * A timer, started only when a limit is given, calls Check every 30 seconds; Check compares the
 * process working set with the machine's physical memory, read from /proc/meminfo where that file
 * exists and otherwise from GlobalMemoryStatusEx, and once the share reaches the limit it traces a
 * warning and asks the target to prepare for and perform a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaveRen.Server.Diagnostics
{
    /// <summary>
    /// Watches the memory the process uses and restarts the monitored service when it goes over
    /// the limit, given in percent of the machine's physical memory. Without a limit nothing is
    /// watched.
    /// </summary>
    public sealed class MemoryMonitor : IDisposable
    {
        private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

        private readonly IMonitorable _target;
        private readonly int? _limit;
        private Timer _timer;
        /// <summary>
        /// Set to 1 by the first check that triggers a restart and never cleared, so later checks
        /// stop at that point.
        /// </summary>
        private int _restarting;

        public MemoryMonitor(IMonitorable target, int? memoryLimit)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));

            _target = target;
            _limit = memoryLimit;
            if (_limit.HasValue)
            {
                _timer = new Timer(_ => Check(), null, Period, Period);
            }
        }

        private void Check()
        {
            var total = GetTotalPhysicalMemory();
            // When total memory cannot be read the check is skipped, which also avoids dividing by
            // zero.
            if (total <= 0)
            {
                return;
            }

            long used;
            using (var process = Process.GetCurrentProcess())
            {
                used = process.WorkingSet64;
            }

            // Integer percent, truncated: 6 GiB used of 16 GiB gives 600 / 16 = 37, so a limit of
            // 38 is not yet reached.
            var load = used * 100 / total;
            // A load equal to the limit triggers; Interlocked.Exchange lets only one thread
            // through even if timer callbacks overlap.
            if (load < _limit.Value || Interlocked.Exchange(ref _restarting, 1) == 1)
            {
                return;
            }

            var reason = string.Format("The process uses {0}% of the physical memory, over the limit of {1}%.", load, _limit.Value);
            DiagContext.Global.TraceWarning(reason);
            _target.BeforeRestarted();
            _target.Restart(reason);
        }

        /// <summary>
        /// The physical memory of the machine in bytes, or 0 when it cannot be read.
        /// </summary>
        private static long GetTotalPhysicalMemory()
        {
            const string memInfo = "/proc/meminfo";
            if (File.Exists(memInfo))
            {
                // "MemTotal:       16314312 kB"
                var line = File.ReadLines(memInfo).FirstOrDefault(x => x.StartsWith("MemTotal:", StringComparison.Ordinal));
                long kilobytes;
                if (line != null && long.TryParse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], out kilobytes))
                {
                    // The value is in kilobytes, so 16314312 becomes 16705855488 bytes.
                    return kilobytes * 1024;
                }

                return 0;
            }

            // GlobalMemoryStatusEx requires Length to hold the structure's size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _timer, null)?.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    }
}
