/*
 * Defines the audit vocabulary: the action taken, the kind of resource it touched, and the client
 * the request came from.
 */
namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Values run from zero in declaration order, so inserting a member shifts the number of every
    /// member after it.
    /// </summary>
    [System.Serializable]
    public enum AuditActionType
    {
        ModelGeneration = 0,
        ParametersResolving,
        Rendering,
        Exporting,
        Distribution,
        Download,
        Upload,
        Design,
        Overwrite,
        AuditToggling,
        Logon,
        Logoff,
        Delete,
        ExecuteDataSetQuery,
        ValidateDataSetQuery,
        GetDataSourceSchema,
        PrintReport,
        GetQuerySchema,
        RenderReport,
        Render,
        ExportReport,
        Export,
        ExportParameters,
        Normal,
        Print,
        Printing,
        RequestReport,
        ResourceCreation,
        Login,
        Logout,
        Other,
        ToggleAuditing
    }

    [System.Serializable]
    public enum AuditResourceType
    {
        Report,
        Model,
    }

    public enum AuditRequestSource
    {
        Designer,
        ReportPortal,
        MobileReportPortal,
        AdminSite,
        MobileAdminSite,
        ReportService,
        DirectLink,
        Scheduler,
        RestApi,
        WebDesigner,
        Runner,
        Printing,
        REST,
        /// <summary>
        /// AdminConsole is an alias with AdminSite's value 3; Wizard is pinned to REST + 1, which
        /// is 13, because an implicit value after the alias would be 4 and clash with
        /// MobileAdminSite.
        /// </summary>
        AdminConsole = AdminSite,
        Wizard = REST + 1,
        Management
    }
}
