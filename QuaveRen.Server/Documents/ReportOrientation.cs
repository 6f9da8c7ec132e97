namespace QuaveRen.Server.Documents
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    public enum ReportOrientation
    {
        /// <summary>
        /// Portrait is 0, the default.
        /// </summary>
        Portrait,
        Landscape
    }
}
