namespace QuaveRen.Server
{
    /// <summary>The names of the server's document collections (TeslaDb names a type's collection by its lower-case name plus "s").</summary>
    public static class ArsCollections
    {
        public const string Reports = "reports";
        public const string Tags = "tags";
        public const string DocumentTags = "documenttags";
        public const string StyleSheets = "stylesheets";
        public const string Images = "images";
        public const string Themes = "themes";
        public const string ResourceSettings = "resourcesettings";
        public const string Styles = "reportstyles";
        public const string DataSources = "datasources";
        public const string ReportSchedules = "reportschedules";
        public const string TemporaryDocuments = "temporarydocuments";
    }
}
