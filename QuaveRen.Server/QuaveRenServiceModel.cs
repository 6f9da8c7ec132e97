namespace QuaveRen.Server
{
    /// <summary>
    /// Names shared by the service model of the server.
    /// </summary>
    public static class QuaveRenServiceModel
    {
        /// <summary>
        /// XML namespace of the schedule contracts; the same as <see cref="Namespace.Ars"/>.
        /// </summary>
        public const string SchemaNamespace = Namespace.Ars;
    }
}
