// Stand-in for the maker's licence key checker (Gsac), which is not available here. Only the
// members the controller calls. It knows no key: every licence check answers "not valid, not a
// trial, no days left", and reading a product key or making an activation key throws
// ActivationException, so every licence, trial and activation check of the server refuses.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[assembly: InternalsVisibleTo("QuaveRen.Server")]

namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    /// <summary>The answer of a licence check.</summary>
    internal sealed class LicenseCheckResult
    {
        internal LicenseCheckResult(bool isValid, bool isTrial, int daysLeft, LicenseClass licenseClass)
        {
            IsValid = isValid;
            IsTrial = isTrial;
            DaysLeft = daysLeft;
            Class = licenseClass;
        }

        public bool IsValid { get; }

        public bool IsTrial { get; }

        public int DaysLeft { get; }

        public LicenseClass Class { get; }
    }

    internal static class LicenseApi
    {
        /// <summary>Makes the activation key of this machine: refused.</summary>
        public static string GetActivationKey()
        {
            throw new Activation.ActivationException("Activation keys cannot be made: no licence key checker is available.");
        }

        /// <summary>Checks a licence offline: no key is known, so none is valid.</summary>
        public static LicenseCheckResult CheckLicense(int vendorId, int productId, string serialKey, string activationKey, string licenseKey)
        {
            return new LicenseCheckResult(false, false, 0, LicenseClass.Trial);
        }
    }

    /// <summary>A product (serial) key.</summary>
    internal sealed class ProductKey
    {
        private ProductKey()
        {
        }

        public int ProductId { get; private set; }

        public LicenseType LicenseType { get; private set; }

        /// <summary>Reads a product key: no key is known, so every key is refused.</summary>
        public static ProductKey Parse(string serialKey)
        {
            throw new Activation.ActivationException("Specified product key is not valid.");
        }
    }
}

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    /// <summary>A product, activation or licence key was refused.</summary>
    [Serializable]
    internal class ActivationException : Exception
    {
        public ActivationException(string message)
            : base(message)
        {
        }

        protected ActivationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
