/*
 * Queries WMI's Win32_Processor class and turns each instance into a CpuInfo snapshot holding six
 * of its properties as strings. GetCpuInfo materialises the list with ToList before the using
 * blocks dispose the class and the instance collection, so callers never touch disposed WMI
 * objects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    public sealed class CpuInfo
    {
        public string ProcessorId { get; private set; }

        public string DeviceId { get; private set; }

        public string SocketDesignation { get; private set; }

        public string Manufacturer { get; private set; }

        public string Name { get; private set; }

        public string ClockSpeed { get; private set; }

        public static List<CpuInfo> GetCpuInfo()
        {
            using (var processorClass = new ManagementClass("Win32_Processor"))
            {
                using (var processors = processorClass.GetInstances())
                {
                    return processors.Cast<ManagementObject>().Select(obj => new CpuInfo
                    {
                        ProcessorId = GetProperty(obj, "ProcessorId"),
                        DeviceId = GetProperty(obj, "DeviceID"),
                        SocketDesignation = GetProperty(obj, "SocketDesignation"),
                        Manufacturer = GetProperty(obj, "Manufacturer"),
                        Name = GetProperty(obj, "Name"),
                        ClockSpeed = GetProperty(obj, "MaxClockSpeed"),
                    }).ToList();
                }
            }
        }

        private static string GetProperty(ManagementBaseObject obj, string name)
        {
            // Reads the named property's Value through IfNotNull and formats it with the invariant
            // culture, so a numeric value such as MaxClockSpeed comes back as plain digits
            // whatever the server's locale.
            return System.Convert.ToString(obj.Properties[name].IfNotNull(d => d.Value), CultureInfo.InvariantCulture);
        }
    }
}
