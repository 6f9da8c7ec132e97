/*
 * License types Lock (0), Partial (1) and Trust (2), sharing two names with LicensePolicy.
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    internal enum LicenseType
    {
        Lock,
        Partial,
        Trust
    }
}
