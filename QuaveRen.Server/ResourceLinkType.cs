/*
 * Lists six kinds of linked resource; each singular name is an alias of its plural member.
 */
namespace QuaveRen.Server
{
    public enum ResourceLinkType
    {
        Reports,

        Themes,

        DataSources,

        DataSets,

        StyleSheets,

        Images,
        Report = Reports,
        Theme = Themes,
        DataSource = DataSources,
        DataSet = DataSets,
        StyleSheet = StyleSheets,
        Image = Images
    }
}
