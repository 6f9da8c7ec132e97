namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// How a data source connects.
    /// </summary>
    public sealed class ConnectionProperties
    {
        public string DataProvider { get; set; }

        public string ConnectString { get; set; }

        public bool IntegratedSecurity { get; set; }

        public string Prompt { get; set; }
    }
}
