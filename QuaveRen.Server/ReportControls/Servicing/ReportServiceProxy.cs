/*
 * Serves the report service contract by forwarding every operation to a remote report service over
 * a new WCF channel. Each operation goes through one of three Call helpers. A helper gets the
 * remote endpoint from the base class, opens an IReportServiceChannel for it, runs the forwarded
 * call and disposes the channel, so no channel outlives a single operation. Most token-taking
 * operations fall back to the endpoint's own security token when the caller passes null. The
 * permission, capability, theme and logout operations pass the caller's token through unchanged.
 * ResolveSecurityToken produces a token by logging in at a given address. Exception details are
 * kept out of faults.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Runtime;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using ServiceProxyBase = QuaveRen.Server.ReportControls.Servicing.ServiceProxyBase;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// The Report Service Proxy. This class serves as a mediator between the ReportService interface and a Proxy file.
    /// </summary>
    [ServiceBehavior(Namespace = "http://schemas.datadynamics.com/quaverenserver",
        IncludeExceptionDetailInFaults = false)]
    public class ReportServiceProxy : ServiceProxyBase, IReportService
    {
        #region IReportService

        /// <summary>
        /// Login needs no existing token, so it uses the Call overload that does not hand the
        /// endpoint's token to the lambda.
        /// </summary>
        public string Login(string username, string password, string custom, bool isPersistent)
        {
            return Call(client => client.Login(username, password, custom, isPersistent));
        }

        public bool IsLoggedIn(string securityToken)
        {
            // Uses the token-aware Call overload: the lambda receives the channel and the
            // endpoint's token, and ChooseSecurityToken picks between that token and the caller's.
            // The operations below follow the same pattern, with their other arguments forwarded
            // unchanged.
            return Call((client, token) => client.IsLoggedIn(ChooseSecurityToken(securityToken, token)));
        }

        public void Logout(string token)
        {
            // Logout forwards the caller's token as given; a null token is not replaced by the
            // endpoint's.
            Call(client => client.Logout(token));
        }

        public ReportDescription[] Select(string securityToken, Query query)
        {
            return Call((client, token) => client.Select(
                ChooseSecurityToken(securityToken, token), query));
        }

        public ReportDescription[] SelectReports(string securityToken, Query query)
        {
            return Call((client, token) => client.SelectReports(
                ChooseSecurityToken(securityToken, token), query));
        }

        public SemanticModelDescription[] SelectModels(string securityToken, Query query)
        {
            return Call((client, token) => client.SelectModels(
                ChooseSecurityToken(securityToken, token), query));
        }

        public ItemDescription[] SelectDescriptions(string securityToken, DescriptionType descriptionType, Query query)
        {
            return Call((client, token) => client.SelectDescriptions(
                ChooseSecurityToken(securityToken, token), descriptionType, query));
        }

        public DataResult DownloadResource(string securityToken, DescriptionType descriptionType, string id)
        {
            return Call((client, token) => client.DownloadResource(
                ChooseSecurityToken(securityToken, token), descriptionType, id));
        }

        public ItemDescriptionsResult Upload(string securityToken, ReportDescription description, string data)
        {
            return Call((client, token) => client.Upload(
                ChooseSecurityToken(securityToken, token), description, data));
        }

        public ItemDescriptionsResult UploadResource(string securityToken, ItemDescription description, string data,
            UploadOptions options)
        {
            return Call((client, token) => client.UploadResource(
                ChooseSecurityToken(securityToken, token), description, data, options));
        }

        public ItemDescriptionsResult SetReportDescription(
            string securityToken, ReportDescription description)
        {
            return Call((client, token) => client.SetReportDescription(
                ChooseSecurityToken(securityToken, token), description));
        }

        public DataResult Download(string securityToken, string id)
        {
            return Call((client, token) => client.Download(
                ChooseSecurityToken(securityToken, token), id));
        }

        public DataResult Delete(string securityToken, string id)
        {
            return Call((client, token) => client.Delete(
                ChooseSecurityToken(securityToken, token), id));
        }

        public DataResult DeleteResource(string securityToken, DescriptionType descriptionType, string id)
        {
            return Call((client, token) => client.DeleteResource(
                ChooseSecurityToken(securityToken, token), descriptionType, id));
        }

        public RequestResult RenderReport(string securityToken, ReportDescription description, RenderOptions options)
        {
            return Call((client, token) => client.RenderReport(
                ChooseSecurityToken(securityToken, token), description, options));
        }

        public RequestResult ExportDocument(string securityToken, ReportDescription description, ExportOptions options)
        {
            return Call((client, token) => client.ExportDocument(
                ChooseSecurityToken(securityToken, token), description, options));
        }

        public RequestResult GetRequestStatus(string securityToken, string requestId)
        {
            return Call((client, token) => client.GetRequestStatus(
                ChooseSecurityToken(securityToken, token), requestId));
        }

        public Result CancelRequest(string securityToken, string id)
        {
            return Call((client, token) => client.CancelRequest(
                ChooseSecurityToken(securityToken, token), id));
        }

        public RequestResult ResolveParameters(string securityToken, ReportDescription description,
            RenderOptions options)
        {
            return Call((client, token) => client.ResolveParameters(
                ChooseSecurityToken(securityToken, token), description, options));
        }

        public Result SendReportEmail(string token, ReportDescription description, RenderOptions options,
            EMailDistribution distribution)
        {
            // Same fallback pattern as the other token-aware operations; here the lambda names the
            // endpoint's token s.
            return Call((client, s) => client.SendReportEmail(ChooseSecurityToken(token, s), description, options, distribution));
        }

        public UserCapabilitiesResult GetUserCapabilities(string token)
        {
            // Like the permission and theme operations below, this passes the caller's token
            // straight through, with no fallback to the endpoint's token.
            return Call(client => client.GetUserCapabilities(token));
        }

        public ResourcePermissionsResult GetResourcePermissions(
            string token, DescriptionType type, string id)
        {
            return Call(client => client.GetResourcePermissions(token, type, id));
        }

        public ResourcePermissionsResult SetResourcePermissions(
            string token, DescriptionType type, string id, PermissionRecord[] permissions)
        {
            return Call(client => client.SetResourcePermissions(token, type, id, permissions));
        }

        public Result SetDefaultTheme(string token, string id)
        {
            return Call(client => client.SetDefaultTheme(token, id));
        }
        
        #endregion

        #region ServiceProxyBase

        /// <summary>
        /// Builds a channel for a bare endpoint that has only an address and logs in with the given
        /// credentials, without custom data and without persistence. The returned token is the
        /// result, and the channel is disposed straight after.
        /// </summary>
        protected override string ResolveSecurityToken(
            string address, string username, string password)
        {
            using (var client = CreateClient(new RemoteEndpoint {Address = address}))
            {
                return client.Login(username, password, null, false);
            }
        }

        #endregion

        #region Support

        /// <summary>
        /// A non-null client token always wins. For example, a null client token with a server
        /// token "abc" yields "abc", and a client token "xyz" yields "xyz" whatever the server
        /// token is.
        /// </summary>
        private static string ChooseSecurityToken(string clientToken, string serverToken)
        {
            return clientToken ?? serverToken;
        }

        /// <summary>
        /// Each helper asks for the endpoint on every call, so a change in what
        /// RetrieveRemoteEndpoint returns takes effect on the next operation.
        /// </summary>
        private void Call(Action<IReportServiceChannel> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();
            using (var client = CreateClient(remoteEndpoint))
            {
                action(client);
            }
        }

        private TResult Call<TResult>(Func<IReportServiceChannel, TResult> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();
            using (var client = CreateClient(remoteEndpoint))
            {
                return action(client);
            }
        }

        /// <summary>
        /// Passes the token carried by the same endpoint object that was used to open the channel,
        /// so the fallback token always belongs to the endpoint being called.
        /// </summary>
        private TResult Call<TResult>(Func<IReportServiceChannel, string, TResult> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();
            using (var client = CreateClient(remoteEndpoint))
            {
                return action(client, remoteEndpoint.SecurityToken);
            }
        }

        /// <summary>
        /// Fixes the channel type for the generic CreateClient of the base class, so every helper
        /// here opens an IReportServiceChannel.
        /// </summary>
        private IReportServiceChannel CreateClient(RemoteEndpoint remoteEndpoint)
        {
            return CreateClient<IReportServiceChannel>(remoteEndpoint);
        }
        #endregion
    }
}
