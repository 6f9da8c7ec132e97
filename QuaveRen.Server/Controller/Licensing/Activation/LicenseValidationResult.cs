/*
 * Carries the outcome of a license check: validity, trial flag, days left and the resolved
 * package. The values can be set only by its constructors.
 */
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    struct LicenseValidationResult
    {
        /// <summary>
        /// Leaves Package as PackageCode.Undefined.
        /// </summary>
        internal LicenseValidationResult(bool isValid, bool isTrial, int daysLeft) : this(isValid, isTrial, daysLeft, PackageCode.Undefined)
        {
        }

        /// <summary>
        /// The call to this() initialises the struct, so its auto-properties can be assigned in the
        /// constructor.
        /// </summary>
        internal LicenseValidationResult(bool isValid, bool isTrial, int daysLeft, PackageCode package) : this()
        {
            Package = package;
            IsValid = isValid;
            IsTrial = isTrial;
            DaysLeft = daysLeft;
        }

	    public bool IsValid { get; private set; }

	    /// <summary>
	    /// Only a trial can expire: a trial with 0 or fewer days left is expired, while a non-trial
	    /// result is never expired whatever DaysLeft holds.
	    /// </summary>
	    public bool IsExpired { get { return IsTrial && DaysLeft <= 0; } }

	    public bool IsTrial { get; private set; }

        public int DaysLeft { get; private set; }

        public PackageCode Package { get; private set; }
    }
}
