namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// Represents a remote endpoint and an authentication token.
    /// </summary>
    public class RemoteEndpoint
    {
        /// <summary>
        /// Gets or sets the address of a remote QuaveRen WCF service endpoint.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the security token obtained from a remote QuaveRen WCF service authentication.
        /// </summary>
        public string SecurityToken { get; set; }
    }
}
