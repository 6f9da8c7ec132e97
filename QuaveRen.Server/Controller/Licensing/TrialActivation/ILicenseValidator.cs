/*
 * Decides whether a serial key needs validation, and checks a serial, activation and license key
 * triple.
 */
using QuaveRen.Server.Controller.Licensing.Activation;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal interface ILicenseValidator
    {
        bool RequiredForKey(string serialKey);

        LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey);
    }
}
