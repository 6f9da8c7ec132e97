/*
 * Builds a read-only snapshot of one stored license. It asks the activation system for the
 * license's package code and validation result, then maps that result to a LicenseStatus. An
 * exception during either step is logged, not rethrown, and the snapshot then carries the default
 * values. ToLicenseInfo copies the serial key, package, status and days left into a LicenseInfo.
 */
using System;

using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Licensing;


namespace QuaveRen.Server.Controller.Licensing
{
    internal sealed class LicenseData
    {
        public static LicenseData GetFor([NotNull] Data.License license, [NotNull] IActivationSystem activation)
        {
            if (license == null)
                throw new ArgumentNullException("license");
            if (activation == null)
                throw new ArgumentNullException("activation");

            // These defaults remain when extraction throws. If extraction succeeds but
            // CheckLicense throws, Package keeps the extracted code while the result stays at this
            // default.
            var packagecode = PackageCode.Unknown;
            LicenseValidationResult validationResult = new LicenseValidationResult(false, false, default(int));
            try
            {
                packagecode = activation.ExtractPackageCode(license.ProductKey);
                validationResult = activation.CheckLicense(packagecode, license.ProductKey, license.ActivationNumber, license.LicenseKey);
            }
            catch (Exception ex)
            {
                DiagContext.Controller.TraceError("License ({0}) is invalid. {1}", license.ProductKey, ex.Message);
            }
            return new LicenseData
                {
                    SerialKey = license.ProductKey,
                    ActivationKey = license.ActivationNumber,
                    LicenseKey = license.LicenseKey,
                    Package = packagecode,
                    DaysLeft = validationResult.DaysLeft,
                    Status = GetStatus(validationResult)
                };
        }

        private static LicenseStatus GetStatus(LicenseValidationResult r)
        {
            // Validity is checked first, then expiry wins over trial. A valid, expired trial gives
            // Expired; a valid, unexpired trial gives Trial; a result that is not valid gives
            // Invalid whatever its other flags say.
            return r.IsValid
                       ? r.IsExpired ? LicenseStatus.Expired : r.IsTrial ? LicenseStatus.Trial : LicenseStatus.Activated
                       : LicenseStatus.Invalid;
        }

        public String SerialKey { get; private set; }
        public String ActivationKey { get; private set; }
        public String LicenseKey { get; private set; }

        /// <summary>
        /// Only the ListServer package counts as an add-on.
        /// </summary>
        public Boolean IsAddonLicense
        {
            get
            {
                return Package == PackageCode.ListServer;
            }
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
