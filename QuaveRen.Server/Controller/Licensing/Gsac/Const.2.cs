namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    /// <summary>
    /// Contains the constants of Gsac system.
    /// </summary>
    internal static class Const
    {
        /// <summary>
        /// The version tag of the license key. It is always 49.
        /// </summary>
        public const int VersionTag = (byte)'1';            // Normal license version
        /// <summary>
        /// The license type tag of the license key. It is always 49.
        /// </summary>
        public const int TypeTag = (byte)'1';               // No suppot yet. (any valuse except '0')
        /// <summary>
        /// The max vendorId value of the Gsac system.
        /// </summary>
        public const int MaxVendorId = 999;     // 10 bits
        /// <summary>
        /// The max productId value of the Gsac system.
        /// </summary>
        public const int MaxProductId = 8191;   // 13 bits
        /// <summary>
        /// The max publicKey index value of the Gsac system.
        /// </summary>
        public const int MaxPublicKeyIndex = 99;
        /// <summary>
        /// The serial key length.
        /// </summary>
        public const int SerialKeyLength = 24;
        /// <summary>
        /// The activationKey length.
        /// </summary>
        public const int ActivationKeyLength = 24;
        /// <summary>
        /// The licenseKey length.
        /// </summary>
        public const int LicenseKeyLength = 28;
        /// <summary>
        /// The base year of the Gsac system.
        /// </summary>
        public const int BaseYear = 2010;
    }
}
