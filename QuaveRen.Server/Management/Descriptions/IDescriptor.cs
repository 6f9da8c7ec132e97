namespace QuaveRen.Server.Management.Descriptions
{
    /// <summary>
    /// Element metadata providers.
    /// </summary>
    internal interface IDescriptor<TDescription> where TDescription : ItemDescription
    {
        /// <summary>
        /// Fills in specific item metadata in <paramref name="description"/> based on <paramref name="data"/>.
        /// </summary>
        /// <param name="data">Item data.</param>
        /// <param name="description">Resulting metadata.</param>
        void Describe(byte[] data, TDescription description);
    }
}
