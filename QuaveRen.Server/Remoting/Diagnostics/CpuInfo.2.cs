using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Information about cpu.
    /// </summary>
    public sealed class CpuInfo
    {
        /// <summary>
        /// The identification of the processor.
        /// </summary>
        public string ProcessorId { get; private set; }

        /// <summary>
        /// Unique identifier of the processor in the current network.
        /// <example><c>CPU0</c></example>
        /// </summary>
        public string DeviceId { get; private set; }

        /// <summary>
        /// The physical connector or socket used to connect the processor to the motherboard.
        /// <example><c>Socket AM3</c></example>
        /// </summary>
        public string SocketDesignation { get; private set; }

        /// <summary>
        /// Name of the processor manufacturer.
        /// <example><c>AuthenticAmd</c></example>
        /// </summary>
        public string Manufacturer { get; private set; }

        /// <summary>
        /// Label by which the object is known.
        /// <example><c>AMD Phenom            9550 Quad-Core Processor</c></example>
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Maximum speed of the processor, in MHz.
        /// </summary>
        public string ClockSpeed { get; private set; }

        /// <summary>
        /// Gets cpu information.
        /// </summary>
        /// <returns>Information about cpu.</returns>
        public static List<CpuInfo> GetCpuInfo()
        {
            // Both the class and the instance collection hold WMI resources, so each one is
            // disposed.
            using (var class1 = new ManagementClass("Win32_Processor"))
            {
                using (var manageObjects = class1.GetInstances())
                {
                    // ToList runs the query before the using blocks dispose the collection; a lazy
                    // sequence would be read after disposal. There is one entry per processor WMI
                    // reports.
                    return manageObjects.Cast<ManagementObject>().Select(obj => new CpuInfo
                    {
                        ProcessorId = GetProperty(obj, "ProcessorId"),
                        DeviceId = GetProperty(obj, "DeviceID"),
                        SocketDesignation = GetProperty(obj, "SocketDesignation"),
                        Manufacturer = GetProperty(obj, "Manufacturer"),
                        Name = GetProperty(obj, "Name"),
                        ClockSpeed = GetProperty(obj, "MaxClockSpeed")
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the value is null, because Convert.ToString gives an empty
        /// string for null.
        /// </summary>
        private static string GetProperty(ManagementBaseObject obj, string name)
        {
            var property = obj.Properties[name];
            // The invariant culture keeps numeric values such as MaxClockSpeed free of local
            // formatting.
            return Convert.ToString(property.IfNotNull(p => p.Value), CultureInfo.InvariantCulture);
        }
    }
}
