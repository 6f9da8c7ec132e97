/*
 * License classes: Full is 0 and Trial follows as 1.
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    internal enum LicenseClass
    {
        Full = 0,
        Trial
    }
}
