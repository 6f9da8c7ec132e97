/*
 * Builds an immutable snapshot of one license's keys, package, status and remaining days by asking
 * an IActivationSystem to check the three keys. The first GetFor overload unpacks a stored
 * Data.License into the second. The second runs the check, maps the result to a LicenseStatus
 * through GetStatus and, when verbose output is on, logs that status with the license key masked.
 * A failed check gives an Invalid snapshot instead of an exception, so callers can treat a broken
 * license as an ordinary entry. ToLicenseInfo turns the snapshot into the LicenseInfo form.
 */
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing
{
    internal sealed class LicenseData
    {
        public string SerialKey { get; private set; }
        public string ActivationKey { get; private set; }
        public string LicenseKey { get; private set; }

        public static LicenseData GetFor(Data.License license, IActivationSystem activation)
        {
            return GetFor(activation, license.ProductKey, license.ActivationNumber, license.LicenseKey);
        }

        public static LicenseData GetFor(IActivationSystem activation, string productKey, string activationNumber, string licenseKey)
        {
            // Null arguments throw before the try block, so they reach the caller instead of being
            // turned into an Invalid license.
            if (productKey == null) 
                throw new System.ArgumentNullException("productKey");
            if (activationNumber == null)
                throw new System.ArgumentNullException("activationNumber");
            if (licenseKey == null)
                throw new System.ArgumentNullException("licenseKey");
            if (activation == null)
                throw new System.ArgumentNullException("activation");
            try
            {
                var r = activation.CheckLicense(productKey, activationNumber, licenseKey);
                var result = new LicenseData
                {
                    SerialKey = productKey,
                    ActivationKey = activationNumber,
                    LicenseKey = licenseKey,
                    Package = r.Package,
                    DaysLeft = r.DaysLeft,
                    Status = GetStatus(r)
                };
                // LicenseManager.Settings is read on every call, so a change to the app setting
                // takes effect on the next check.
                if (LicenseManager.Settings.VerboseOutput)
                    DiagContext.Controller.TraceInformation(string.Format("License status '{0}' for license key '{1}'", result.Status, MaskKey(licenseKey)));
                return result;
            }
            catch (System.Exception e)
            {
                // Any exception from CheckLicense or GetStatus ends here. The error is logged with
                // the serial key, and the result carries package Undefined, zero days and status
                // Invalid.
                DiagContext.Controller.TraceError(string.Format("License ({0}) is invalid. {1}", productKey, e.Message));
                return new LicenseData
                {
                    SerialKey = productKey,
                    ActivationKey = activationNumber,
                    LicenseKey = licenseKey,
                    Package = PackageCode.Undefined,
                    DaysLeft = 0,
                    Status = LicenseStatus.Invalid
                };
            }
        }

        /// <summary>
        /// Only the last four characters stay visible, e.g. "ABCDEFGH" becomes "****EFGH". A key of
        /// four characters or fewer is fully starred, so "ABC" becomes "***".
        /// </summary>
        private static string MaskKey(string key)
        {
            return key.Length <= 4 ? new string('*', key.Length) : new string('*', key.Length - 4) + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Invalid wins whenever the check failed. Otherwise Expired outranks Trial, which outranks
        /// Activated, so a valid trial that has expired reports Expired.
        /// </summary>
        private static LicenseStatus GetStatus(LicenseValidationResult r)
        {
            return r.IsValid ? r.IsExpired ? LicenseStatus.Expired : r.IsTrial ? LicenseStatus.Trial : LicenseStatus.Activated : LicenseStatus.Invalid;
        }

        /// <summary>
        /// Only the Designer package counts as an add-on. Every other package, Undefined included,
        /// is treated as a core license by the manager's lookups.
        /// </summary>
        public bool IsAddonLicense
        {
            get { return Package == PackageCode.Designer; }
        }

        public PackageCode Package { get; private set; }
        public LicenseStatus Status { get; private set; }
        public int DaysLeft { get; private set; }

        public LicenseInfo ToLicenseInfo()
        {
            return new LicenseInfo(SerialKey, Package, Status, DaysLeft);
        }
    }
}
