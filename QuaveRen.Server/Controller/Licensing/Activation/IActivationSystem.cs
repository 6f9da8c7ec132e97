/*
 * Declares the activation operations: checking a serial key, creating an activation key and
 * checking a license.
 */
namespace QuaveRen.Server.Controller.Licensing.Activation
{
    internal interface IActivationSystem
    {
        void ValidateSerialKey(string serialKey);

        string CreateActivationKey();

        LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey);
    }
}
