namespace QuaveRen.Server
{
    public enum ResourceLinkType
    {
        Reports,

        Themes,

        DataSources,

        DataSets,

        StyleSheets,

        Images
    }
}
