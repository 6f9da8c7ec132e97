/*
 * License duration kinds: Never (0), Date (1) and Days (2).
 */
namespace QuaveRen.Server.Controller.Licensing.Gsac
{
    internal enum LicenseDuration
    {
        Never,
        Date,
        Days
    }
}
