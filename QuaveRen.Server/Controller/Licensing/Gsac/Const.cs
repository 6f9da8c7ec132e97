/*
 * Licensing constants: version and type tags that are both 49, upper bounds for vendor id, product
 * id and public-key index, lengths of serial, activation and license keys, and a base year.
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
#pragma warning disable 649

    internal static class Const
    {
        public const int VersionTag = 49;
        public const int TypeTag = 49;
        public const int MaxVendorId = 999;
        public const int MaxProductId = 8191;
        public const int MaxPublicKeyIndex = 99;
        public const int SerialKeyLength = 24;
        public const int ActivationKeyLength = 24;
        public const int LicenseKeyLength = 28;
        public const int BaseYear = 2010;
    }

#pragma warning restore 649
}
