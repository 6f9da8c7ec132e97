/*
 * Computer id kinds with explicit codes 49 and 52 through 55.
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    internal enum ComputerIdType
    {
        Original = 49,
        CpuOnly = 52,
        CpuPlusHardDisk = 53,
        Custom = 54,
        HardDiskOnly = 55
    }
}
