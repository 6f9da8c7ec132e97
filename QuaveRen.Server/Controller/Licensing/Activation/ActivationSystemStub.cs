/*
 * Implements the activation interface with plain string rules. Activation keys come from the
 * machine name, and a license is accepted when its body equals the serial body followed by the
 * activation body. A package code is read from two digits of the serial key, and deactivation is
 * not supported.
 */
using System;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    internal class ActivationSystemStub : IActivationSystem
    {
        public void CreateActivationKey(PackageCode packageId, out string activationKey)
        {
            // The machine name's hash is reduced modulo 100 and formatted with at least two
            // digits, so a remainder of 7 gives AK07.
            var hashCode = Environment.MachineName.GetHashCode() % 100;
            activationKey = string.Format("AK{0:D2}", hashCode);
        }

        public void CreateDeactivationKey(PackageCode packageId, string serialKey, string activationKey, out string deactivationKey)
        {
            throw new NotSupportedException();
        }

        public LicenseValidationResult CheckLicense(PackageCode packageId, string serialKey, string activationKey, string licenseKey)
        {
            // The prefixes are compared ignoring case, so sn, ak and lic in any casing pass; each
            // failed check returns an invalid result with no trial and zero days.
            if (!serialKey.StartsWith("sn", StringComparison.InvariantCultureIgnoreCase))
            {
                return NewInvalidLicense("Expected serial to start with SN");
            }
            if (!activationKey.StartsWith("ak", StringComparison.InvariantCultureIgnoreCase))
            {
                return NewInvalidLicense("Expected activation key to start with AK");
            }
            if (!licenseKey.StartsWith("lic", StringComparison.InvariantCultureIgnoreCase))
            {
                return NewInvalidLicense("Expected license key to start with LIC");
            }
            // Strips the prefixes, then requires the serial body to start with the package code's
            // ToString text.
            var serial = serialKey.Substring(2);
            var activation = activationKey.Substring(2);
            var license = licenseKey.Substring(3);
            if (!serial.StartsWith(packageId.ToString()))
            {
                return NewInvalidLicense("Serial does not match the serial key");
            }
            // The license is valid only when its body equals the serial body followed by the
            // activation body: a serial body of 12 and an activation body of 34 need a license
            // body of 1234. A valid result is never a trial and carries zero days left.
            return license == (serial + activation)
                ? new LicenseValidationResult(true, false, 0)
                : NewInvalidLicense("wrong license");
        }

        public PackageCode ExtractPackageCode(string serialKey)
        {
            int packageCode;
            // Reads the two characters after the prefix as a number, so SN05 yields 5, and accepts
            // it only if PackageCode defines that value; otherwise it throws ActivationException.
            if (int.TryParse(serialKey.Substring(2, 2), out packageCode) &&
                Enum.IsDefined(typeof(PackageCode), packageCode))
            {
                return (PackageCode)packageCode;
            }
            throw new ActivationException("Serial key is not valid as it does not contain valid package code");
        }

        private static LicenseValidationResult NewInvalidLicense(string error)
        {
            return new LicenseValidationResult(false, false, 0);
        }
    }
}
