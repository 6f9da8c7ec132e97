namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// XML namespaces of the report services' contracts; the server and the proxies of the report
    /// controls share this one.
    /// </summary>
    public static class ServerNamespaces
    {
        public const string Contracts = Namespace.Ars;
    }
}
