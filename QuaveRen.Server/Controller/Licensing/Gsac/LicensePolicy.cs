/*
 * License policy kinds: Lock (0), Float (1) and Trust (2).
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    internal enum LicensePolicy
    {
        Lock,
        Float,
        Trust
    }
}
