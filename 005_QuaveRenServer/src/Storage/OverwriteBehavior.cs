namespace QuaveRen.Server.Storage
{
    public enum OverwriteBehavior
    {
        Fail = 0,
        ReplaceExisting = 1,
        CreateNew = 2
    }
}
