/*
 * Converts license data received through the service contract into the server's own LicenseInfo.
 * Package code and status are translated member by member through switches, while the serial key
 * and days left pass through unchanged.
 */
#region Using directives

using System;
using QuaveRen.Server.Licensing;
using PackageCode = QuaveRen.Server.Licensing.PackageCode;
using LicenseInfo = QuaveRen.Server.Licensing.LicenseInfo;
using ContractLicenseInfo = QuaveRen.Server.Remoting.Licensing.LicenseInfo;
using ContractLicenseStatus = QuaveRen.Server.Remoting.Licensing.LicenseStatus;
using ContractPackageCode = QuaveRen.Server.Remoting.Licensing.PackageCode;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Extensions
{
    internal static class LicensingContractExtension
    {
        public static LicenseInfo FromDataContract(this ContractLicenseInfo licenseInfo)
        {
            // A null contract object yields null rather than an exception, so callers must check
            // the result.
            if (licenseInfo == null)
            {
                return null;
            }
            // If the package or status value has no case in its switch,
            // ArgumentOutOfRangeException is thrown and no LicenseInfo is built.
            return new LicenseInfo(licenseInfo.SerialKey, licenseInfo.Package.FromDataContract(), licenseInfo.Status.FromDataContract(), licenseInfo.DaysLeft);
        }

        /// <summary>
        /// Private, so package codes are only converted here as part of a whole license.
        /// </summary>
        private static PackageCode FromDataContract(this ContractPackageCode packageCode)
        {
            switch (packageCode)
            {
                case ContractPackageCode.TrialEdition:
                    return PackageCode.TrialEdition;
                case ContractPackageCode.ServerCoreEdition:
                    return PackageCode.ServerCoreEdition;
                case ContractPackageCode.DesignerAddon:
                    return PackageCode.DesignerAddon;
                // Any package code other than the three listed, such as one added to the contract
                // later, ends up here.
                default:
                    throw new ArgumentOutOfRangeException("packageCode");
            }
        }

        /// <summary>
        /// Public, so it can also convert a contract status on its own, outside a full license.
        /// </summary>
        public static LicenseStatus FromDataContract(this ContractLicenseStatus licenseStatus)
        {
            switch (licenseStatus)
            {
                case ContractLicenseStatus.Invalid:
                    return LicenseStatus.Invalid;
                case ContractLicenseStatus.Expired:
                    return LicenseStatus.Expired;
                case ContractLicenseStatus.Trial:
                    return LicenseStatus.Trial;
                case ContractLicenseStatus.Activated:
                    return LicenseStatus.Activated;
                default:
                    throw new ArgumentOutOfRangeException("licenseStatus");
            }
        }
    }
}
