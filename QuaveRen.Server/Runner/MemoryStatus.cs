using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaveRen.Server.Diagnostics
{
    /// <summary>
    /// The machine's memory when created, read from /proc/meminfo: the load in percent and the
    /// available physical memory and swap in bytes. All are 0 where /proc/meminfo is missing.
    /// </summary>
    public sealed class MemoryStatus
    {
        private const string MemInfo = "/proc/meminfo";

        public MemoryStatus()
        {
            if (!File.Exists(MemInfo))
            {
                return;
            }

            // Lines such as "MemAvailable:    8123456 kB".
            var values = new Dictionary<string, long>();
            foreach (var line in File.ReadLines(MemInfo))
            {
                var parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long kilobytes;
                if (parts.Length >= 2 && long.TryParse(parts[1], out kilobytes))
                {
                    values[parts[0]] = kilobytes * 1024;
                }
            }

            long total, available, swapFree;
            values.TryGetValue("MemTotal", out total);
            values.TryGetValue("MemAvailable", out available);
            values.TryGetValue("SwapFree", out swapFree);

            AvailablePhysical = available;
            AvailablePageFile = swapFree;
            MemoryLoad = total > 0 ? (int)((total - available) * 100 / total) : 0;
        }

        public int MemoryLoad { get; private set; }

        public long AvailablePhysical { get; private set; }

        public long AvailablePageFile { get; private set; }
    }
}
