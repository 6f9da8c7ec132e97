/*
 * Routes each license operation by asking the trial validator whether it is required for the
 * serial key: if so the trial validator answers, otherwise the core system does; activation keys
 * always come from the core system.
 */
using System;
using QuaveRen.Server.Controller.Licensing.TrialActivation;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    /// <summary>
    /// Checks the keys the trial validator is required for with it, and every other key with the
    /// core activation system.
    /// </summary>
    internal sealed class ChainActivationSystem : IActivationSystem
    {
        private readonly IActivationSystem _core;
        private readonly ILicenseValidator _trial;

        public ChainActivationSystem(IActivationSystem core, ILicenseValidator trial)
        {
            if (core == null)
                throw new ArgumentNullException("core");
            if (trial == null)
                throw new ArgumentNullException("trial");

            _core = core;
            _trial = trial;
        }

        public void ValidateSerialKey(string serialKey)
        {
            // A key the trial validator is required for gets no validation here; its license is
            // judged in CheckLicense.
            if (!_trial.RequiredForKey(serialKey))
                _core.ValidateSerialKey(serialKey);
        }

        public string CreateActivationKey()
        {
            return _core.CreateActivationKey();
        }

        public LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey)
        {
            // RequiredForKey is asked again on every call, so the routing follows the key each
            // time.
            return _trial.RequiredForKey(serialKey)
                ? _trial.CheckLicense(serialKey, activationKey, licenseKey)
                : _core.CheckLicense(serialKey, activationKey, licenseKey);
        }
    }
}
