using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.Connection
{
    /// <summary>
    /// A panel for configuring a OLE SQL data source.
    /// </summary>
    internal class OleSqlPanel : MsSqlPanel
    {
        /// <summary>
        /// Gets the invariant name of the provider which the created connection object is associated with.
        /// </summary>
        public override string ProviderName
        {
            get { return "SQLOLEDB.1"; }
        }

        /// <summary>
        /// Gets the user-friendly name of the provider which the created connection object is associated with.
        /// </summary>
        public override string ProviderFriendlyName
        {
            get { return SR.OleSqlPanel_ProviderFriendlyName; }
        }
    }
}
