using System.ServiceModel;
using System.ServiceModel.Web;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.ReportServices.Servicing
{
    /// <summary>
    /// The report service of the report list and other client sites (ReportService.svc): reports,
    /// models, themes, styles and assemblies, their rendering and export. The operations that
    /// answer arrays report failures as faults; the others answer a result carrying the error.
    /// The operations the report list's script calls, and IsLoggedIn, are read with GET on the
    /// script endpoint (their parameters JSON in the query string): Mono's script endpoints cannot
    /// read the parameters of a POST.
    /// </summary>
    [ServiceContract(
        Name = "ReportService",
        Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public interface IReportService
    {
        [OperationContract]
        string Login(string username, string password, string custom, bool isPersistent);

        [OperationContract]
        [WebGet, ScriptQuery]
        bool IsLoggedIn(string securityToken);

        [OperationContract]
        void Logout(string token);

        /// <summary>Every report matching the query.</summary>
        [OperationContract]
        [WebGet, ScriptQuery]
        ReportDescription[] Select(string securityToken, Query query);

        /// <summary>The reports matching the query that run on their own (no master reports, no subreports).</summary>
        [OperationContract]
        [WebGet, ScriptQuery]
        ReportDescription[] SelectReports(string securityToken, Query query);

        [OperationContract]
        [WebGet, ScriptQuery]
        SemanticModelDescription[] SelectModels(string securityToken, Query query);

        [OperationContract]
        [WebGet, ScriptQuery]
        ItemDescription[] SelectDescriptions(string securityToken, DescriptionType descriptionType, Query query);

        [OperationContract]
        DataResult DownloadResource(string securityToken, DescriptionType descriptionType, string id);

        [OperationContract]
        ItemDescriptionsResult Upload(string securityToken, ReportDescription description, string data);

        [OperationContract]
        ItemDescriptionsResult UploadResource(string securityToken, ItemDescription description, string data, UploadOptions options);

        [OperationContract]
        ItemDescriptionsResult SetReportDescription(string securityToken, ReportDescription description);

        [OperationContract]
        DataResult Download(string securityToken, string id);

        [OperationContract]
        DataResult Delete(string securityToken, string id);

        [OperationContract]
        DataResult DeleteResource(string securityToken, DescriptionType descriptionType, string id);

        [OperationContract]
        [WebGet, ScriptQuery]
        RequestResult RenderReport(string securityToken, ReportDescription description, RenderOptions options);

        [OperationContract]
        RequestResult ExportDocument(string securityToken, ReportDescription description, ExportOptions options);

        [OperationContract]
        [WebGet, ScriptQuery]
        RequestResult GetRequestStatus(string securityToken, string requestId);

        [OperationContract]
        Result CancelRequest(string securityToken, string id);

        [OperationContract]
        RequestResult ResolveParameters(string securityToken, ReportDescription description, RenderOptions options);

        /// <summary>Renders the report and mails the result as the distribution says; answers when the mail is sent.</summary>
        [OperationContract]
        Result SendReportEmail(string token, ReportDescription description, RenderOptions options, EMailDistribution distribution);

        [OperationContract]
        UserCapabilitiesResult GetUserCapabilities(string token);

        [OperationContract]
        ResourcePermissionsResult GetResourcePermissions(string token, DescriptionType type, string id);

        [OperationContract]
        ResourcePermissionsResult SetResourcePermissions(string token, DescriptionType type, string id, PermissionRecord[] permissions);

        [OperationContract]
        Result SetDefaultTheme(string token, string id);
    }
}
