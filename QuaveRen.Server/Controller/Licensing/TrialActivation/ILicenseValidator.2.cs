using QuaveRen.Server.Licensing;
using QuaveRen.Server.Controller.Licensing.Activation;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    /// <summary>
    /// Defines methods for license validation.
    /// </summary>
    internal interface ILicenseValidator
    {
        /// <summary>
        /// Determines whether a license is required for the specified serial key
        /// </summary>
        /// <param name="serialKey">The serial key of the license to validate.</param>
        /// <returns>True if the license is required, otherwise false.</returns>
        bool RequiredForKey(string serialKey);

        /// <summary>
        /// Checks the license validity against the specified parameters.
        /// </summary>
        /// <param name="packageId">The ID of the package. Normal for Gsac.</param>
        /// <param name="serialKey">The serial key of the license to validate.</param>
        /// <param name="activationKey">The activation key of the license to validate.</param>
        /// <param name="licenseKey">The license key of the license to validate.</param>
        /// <returns>License validation result.</returns>
        LicenseValidationResult CheckLicense(PackageCode packageId, string serialKey, string activationKey, string licenseKey);
    }
}
