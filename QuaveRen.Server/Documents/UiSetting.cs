using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// Settings of the server's web pages.
    /// </summary>
    public sealed class UiSetting
    {
        public UiCommonSettings CommonSiteSettings { get; set; }
    }

    /// <summary>
    /// Settings shared by all the web pages: the help address and the logos (resource ids).
    /// </summary>
    public sealed class UiCommonSettings
    {
        public string HelpUrl { get; set; }

        public DocumentId HeaderLogo { get; set; }

        public DocumentId MobileLogo { get; set; }

        public DocumentId LoginLogo { get; set; }

        public DocumentId Favicon { get; set; }
    }
}
