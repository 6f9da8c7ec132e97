/*
 * Turns a LicenseInfo into display strings for the licenses view. The constructor fills every
 * property at once from localized resources, and the setters are private. The serial key is shown
 * both raw as Name and dash-grouped as ProductKey. A package or status outside the handled cases
 * throws from the constructor. FormatProductKey is also used by AgentContract.
 */
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Security;
using System;
using System.Linq;

namespace QuaveRen.Server.Management
{
    internal sealed class LicenseContract
    {
        public LicenseContract(LicenseInfo info)
        {
            Name = info.SerialKey;
            ProductName = FormatProductName(info.Package);
            ProductKey = FormatProductKey(info.SerialKey);
            Status = FormatStatus(info);
            // A trial license counts as activated here, as well as a fully activated one.
            IsActivated = (info.Status == LicenseStatus.Activated) || (info.Status == LicenseStatus.Trial);
        }

        public string Name { get; private set; }

        public string ProductName { get; private set; }

        public string ProductKey { get; private set; }

        public string Status { get; private set; }

        public bool IsActivated { get; private set; }

        static string FormatProductName(PackageCode package)
        {       
            switch (package)
            {
                case PackageCode.Trial:
                    return SR.Package_TrialEdition;
                case PackageCode.Core:
                    return SR.Package_CoreEdition;
                case PackageCode.Designer:                    
                    return SR.Package_DesignerAddon;
                default:
                    // Any other package value makes the constructor throw.
                    throw new ArgumentOutOfRangeException();
            }
        }

        internal static string FormatProductKey(string key)
        {
            // A null or empty key is returned unchanged.
            if (string.IsNullOrEmpty(key))
                return key;

            // A dash goes after every fourth character unless it is the last one, e.g. "ABCDE"
            // gives "ABCD-E" and "ABCDEFGH" gives "ABCD-EFGH".
            char[] chars = key.Select((c, i) => i + 1 == key.Length || (i + 1) % 4 != 0 ? new[] { c } : new[] { c, '-' }).SelectMany(x => x).ToArray();
            return new string(chars);
        }

        static string FormatStatus(LicenseInfo info)
        {
            switch (info.Status)
            {
                case LicenseStatus.Invalid:
                    return SR.LicenseStatus_Invalid;
                case LicenseStatus.Expired:
                    return SR.LicenseStatus_Expired;
                case LicenseStatus.Trial:
                    // The number of remaining trial days is inserted into the resource text.
                    return string.Format(SR.LicenseStatus_Trial, info.DaysLeft);
                case LicenseStatus.Activated:
                    return SR.LicenseStatus_Valid;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
