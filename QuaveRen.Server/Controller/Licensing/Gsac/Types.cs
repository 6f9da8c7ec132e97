using System;

namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    /// <summary>
    /// Enumerates computer id types.
    /// </summary>
    internal enum ComputerIdType
    {
        /// <summary>
        /// The original computer id type. (backward compatibility).
        /// </summary>
        Original = Const.TypeTag,
        /// <summary>
        /// Local computer id type.
        /// </summary>
        CpuOnly = '4',
        /// <summary>
        /// Network computer id type.
        /// </summary>
        CpuPlusHardDisk = '5',
        /// <summary>
        /// Custom computer id type.
        /// </summary>
        Custom = '6'
    }

    /// <summary>
    /// Enumerates license classes.
    /// </summary>
    internal enum LicenseClass
    {
        /// <summary>
        /// Full license type.
        /// </summary>
        Full = 0,
        /// <summary>
        /// Trial license type.
        /// </summary>
        Trial = 1
    }

    /// <summary>
    /// Enumerates license duration.
    /// </summary>
    [Flags]
    internal enum LicenseDuration
    {
        /// <summary>
        /// Valid forever.
        /// </summary>
        Never = 0,
        /// <summary>
        /// The license is valid until the specified date.
        /// </summary>
        Date = 1,
        /// <summary>
        /// The license is valid until the specified duration between Activation and Now.
        /// </summary>
        Days = 2
    }

    /// <summary>
    /// Enumerates license policies.
    /// </summary>
    [Flags]
    internal enum LicensePolicy
    {
        /// <summary>
        /// Activate on a single computer.
        /// </summary>
        Lock = 0,
        /// <summary>
        /// Activate on floating computers.
        /// </summary>
        Float = 1,
        /// <summary>
        /// Trust license provider.
        /// </summary>
        Trust = 2
    }

    /// <summary>
    /// Enumerates license types.
    /// </summary>
    [Flags]
    internal enum LicenseType
    {
        /// <summary>
        /// Lock type license.
        /// </summary>
        Lock = 0,
        /// <summary>
        /// Partial type license.
        /// </summary>
        Partial = 1,
        /// <summary>
        /// Trust type license.
        /// </summary>
        Trust = 2
    }
}
