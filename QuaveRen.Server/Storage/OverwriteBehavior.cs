/*
 * Defines three overwrite modes, values 0 to 2; every later name is an alias of one of them.
 */
namespace QuaveRen.Server.Storage
{
    public enum OverwriteBehavior
    {
        Fail = 0,
        ReplaceExisting = 1,
        CreateNew = 2,
        Rename = CreateNew,
        Gendered = ReplaceExisting,
        OverwriteNever = Fail,
        OverwriteAlways = CreateNew,
        OverwriteSameName = ReplaceExisting,
        Allow = ReplaceExisting
    }
}
