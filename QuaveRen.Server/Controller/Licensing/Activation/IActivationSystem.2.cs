using System;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    /// <summary>
    /// Provides a method for an object to accesss the Gsac activation system.
    /// </summary>
    internal interface IActivationSystem
    {
        /// <summary>
        /// Generates an activation key.
        /// </summary>
        /// <param name="packageId">The ID of the package. Normal for Gsac.</param>
        /// <param name="activationKey">The generated activation key.</param>
        void CreateActivationKey(PackageCode packageId, out String activationKey);


        /// <summary>
        /// Deactivates the specified license and generates a deactivation key.
        /// </summary>
        /// <param name="packageId">The ID of the package. Normal for Gsac.</param>
        /// <param name="serialKey">The serial key of the license to be deactivated.</param>
        /// <param name="activationKey">The activation key of the license to be deactivated.</param>
        /// <param name="deactivationKey">The generated deactivation key.</param>
        void CreateDeactivationKey(PackageCode packageId, String serialKey, String activationKey, out String deactivationKey);

        /// <summary>
        /// Checks the license validity against the specified parameters.
        /// </summary>
        /// <param name="packageId">The ID of the package. Normal for Gsac.</param>
        /// <param name="serialKey">The serial key of the license to validate.</param>
        /// <param name="activationKey">The activation key of the license to validate.</param>
        /// <param name="licenseKey">The license key of the license to validate.</param>
        /// <returns>License validation result.</returns>
        LicenseValidationResult CheckLicense(PackageCode packageId, String serialKey, String activationKey, String licenseKey);

        /// <summary>
        /// Extracts the packageId from serialKey.
        /// </summary>
        /// <param name="serialKey">The serial key of the license.</param>
        /// <returns>Extracted packageId.</returns>
        PackageCode ExtractPackageCode(String serialKey);
    }

    /// <summary>
    /// Enumerates license product IDs.
    /// </summary>
    internal enum ProductId
    {
        /// <summary>
        /// The ID of Small Business Edition (for AR8).
        /// </summary>
        SmallBusinessEdition = 16,
        /// <summary>
        /// The ID of Enterprise Edition (for AR8).
        /// </summary>
        EnterpriseEdition = 17,
        /// <summary>
        /// The ID of Soft&SaaS Edition (for AR8).
        /// </summary>
        SoftAndSaaSEdition = 18,
        /// <summary>
        /// The ID of Enterprise Edition Agent (for AR8).
        /// </summary>
        EnterpriseEditionAgent = 19,
        /// <summary>
        /// The ID of Soft&SaaS Agent (for AR8).
        /// </summary>
        SoftAndSaaSAgent = 20,
        /// <summary>
        /// Obsolete. The ID of Trial Edition of V1 (for AR8).
        /// </summary>
        [Obsolete("Trial Edition of AR8 removed")]
        TrialEditionOfV1 = 21,
        /// <summary>
        /// The ID of Server Core Edition (for AR8).
        /// </summary>
        Ar8ServerCoreEdition = 39,
        /// <summary>
        /// The ID of Server Core Edition's Designer Addon (for AR8).
        /// </summary>
        Ar8DesignerAddon = 40,
        /// <summary>
        /// The ID of Trial Edition (for AR8).
        /// </summary>
        Ar8TrialEdition = 41,
        /// <summary>
        /// The ID of Server Core Edition (for AR9).
        /// </summary>
        Ar9ServerCoreEdition = 43,
        /// <summary>
        /// The ID of Server Core Edition's Designer Addon (for AR9).
        /// </summary>
        Ar9DesignerAddon = 44,
        /// <summary>
        /// The ID of Trial Edition (for AR9).
        /// </summary>
        Ar9TrialEdition = 45,
        /// <summary>
        /// The ID of Server Core Edition (since AR10).
        /// </summary>
        ServerCoreEdition = 53,
        /// <summary>
        /// The ID of Server Core Edition's Designer Addon (since AR10).
        /// </summary>
        DesignerAddon = 54,
        /// <summary>
        /// The ID of Trial Edition (since AR10).
        /// </summary>
        TrialEdition = 55,
        /// <summary>
        /// The ID of JP Core Edition (for AR10).
        /// </summary>
        JpCoreEdition = 7213,
    }
}
