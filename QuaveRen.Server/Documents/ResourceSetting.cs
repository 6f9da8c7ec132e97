using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// Settings of the resources: the default theme.
    /// </summary>
    public sealed class ResourceSetting
    {
        public DocumentId DefaultThemeId { get; set; }
    }
}
